using System.Collections.Generic;

namespace ExamSystem.Contracts
{
    /// <summary>A single named page/file belonging to a PaperPackage (images, videos, or
    /// arbitrary embedded files). Only metadata is carried here; the actual bytes are
    /// fetched separately.</summary>
    public record PaperMediaDto(
        string Kind,             // kind of media, e.g. image, video or attachment
        string Name,             // filename, used to resolve references in extracted text & as URL key
        AssetRefDto Asset);

    /// Exam paper content for a student, plus grading criteria.
    public record TeacherPaperDto(
        string RoomCode,
        string StudentAccount,
        string StudentName,
        string ExamCode,
        string ExamName,
        string Language,
        string Mode,
        string PaperCode,
        int TimeAllowMin,
        IReadOnlyList<AssetRefDto> TeacherPages,
        IReadOnlyList<ScoringCriterionDto> Criteria,
        decimal TotalMark,
        IReadOnlyList<GradedStudentDto> Group,
        bool IsGroupExam,
        /// All media files in the package (images, videos, any other embedded files) so the
        /// teacher console can render them and authors can insert references into scoring-
        /// criterion descriptions. Metadata only; bytes are fetched separately.
        IReadOnlyList<PaperMediaDto>? Media = null,
        /// This package's own overall mark. Distinct from TotalMark, which is the grand total
        /// across the package's paper set. Defaults to 0.
        decimal TotalWeightedScore = 0m
    );
}
