namespace ExamSystem.Client.Services;

/// <summary>A score saved on this machine, with its sync and finalization state.</summary>
public sealed record LocalScore(
    string ExamCode,
    string RoomCode,
    string Group,
    string Account,
    string Owner,
    IReadOnlyDictionary<string, decimal> Marks,
    bool Final,
    DateTimeOffset SavedAt,
    bool Synced,
    string? ExamType = null,
    string? PaperCode = null,
    string? Evaluation = null,
    DateTimeOffset? FinalizedAt = null)
{
    /// <summary>The stored exam type, or "panel" for a grouped score and "individual" otherwise.</summary>
    public string Mode => ExamType ?? (string.IsNullOrWhiteSpace(Group) ? "individual" : "panel");
}
