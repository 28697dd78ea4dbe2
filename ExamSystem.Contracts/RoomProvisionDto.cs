namespace ExamSystem.Contracts;

/// <summary>Result of provisioning a room.</summary>
public record RoomProvisionDto(
    int Created,
    int Updated,
    int Deactivated,
    IReadOnlyList<string> Conflicts,
    IReadOnlyList<string> SlipFiles);
