using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace ExamSystem.Contracts
{
    /// <summary>
    /// 成績單用的學生身分 — 依房間提供。
    /// </summary>
    public record ReportStudentDto(string RoomCode, string Account, string FullName, bool Absent = false);

    /// <summary>
    /// 成績單生成的完整脈絡:本場次的考試資料 + 學生身分。
    /// </summary>
    public record ReportContextDto(
        string ExamCode,
        IReadOnlyList<ReportExamDto> Exams,
        IReadOnlyList<ReportStudentDto> Students)
    {
        /// <summary>脈絡檔名。</summary>
        public const string FileName = "report-context.json";
    }
}
