using System;
using System.Text.Json.Serialization;

namespace ExamSystem.Contracts
{
    /// <summary>學生自選卷別 — 請求。</summary>
    public record ChangePaperRequest(string Account = null, string Group = null);

    /// <summary>自選卷別結果 — 回應。</summary>
    public record ExamTypeChoiceResultDto(string ExamType, string PaperCode);
    /// <summary>
    /// 口試交卷結果。
    /// <paramref name="AlreadyFinished"/>：這次是重複交卷（已送出過）。
    /// </summary>
    public record SpeakingFinishDto(DateTimeOffset FinishedAt, bool AlreadyFinished);

    /// <summary>
    /// 口試考生端畫面的關閉訊號與原因。
    /// </summary>
    public record SpeakingScreenDto(bool CloseRequested, string Reason);

    /// <summary>
    /// 學生卡片：監考端看到的單一考生狀態。
    /// </summary>
    public record StudentScreenDto(
        string Account,
        string FullName,
        DateTimeOffset? OpenedAt,
        DateTimeOffset? FinishedAt,
        DateTimeOffset? LastSeenAt,
        bool IsOnline,
        DateTimeOffset? CloseRequestedAt,
        DateTimeOffset? ClosedAt,
        string PaperCode = null);
}
