/*
 * Immutable records carry an exam's instruction text and teacher-authored images, plus a check for
 * instructions with no content.
 */
using System.Collections.Generic;

namespace ExamSystem.Contracts
{
    /// <summary>Teacher-authored exam instruction image.</summary>
    public record InstructionImageDto(
        string Name,             // filename
        AssetRefDto Asset);

    public record InstructionDto(
        string ExamCode,
        string ExamName,
        IReadOnlyList<InstructionImageDto> Images,
        string Text)
    {
        /// <summary>
        /// Empty needs zero images and text that is null, empty or whitespace only; text "  " with
        /// zero images counts as empty.
        /// </summary>
        public bool IsEmpty => Images.Count == 0 && string.IsNullOrWhiteSpace(Text);
    }
}
