/*
 * Immutable record types for exam grading data: scoring criteria, a graded student's marks and
 * status, a score-save request, and a room teacher's account.
 */
using System;
using System.Collections.Generic;

namespace ExamSystem.Contracts;

public record ScoringCriterionDto(
    string Key,
    string Code,
    string Title,
    string Description,
    string SubDescription,
    decimal MaxMark,
    decimal WeightedScore,
    decimal SubWeightedScore,
    decimal EffectiveMark
);

/// <summary>
/// ReopenedAt and Evaluation default to null, so callers may leave them out.
/// </summary>
public record GradedStudentDto(
    string FullName,
    string Account,
    string PaperCode,
    IReadOnlyDictionary<string, decimal> Marks,
    bool IsFinal,
    decimal Total,
    DateTimeOffset? UpdatedAt,
    DateTimeOffset? FinalizedAt,
    string GradedBy,
    DateTimeOffset? ReopenedAt = null,
    string? Evaluation = null
);

public record SaveScoreRequest(
    IReadOnlyDictionary<string, decimal> Marks,
    bool Final,
    string? Evaluation = null,
    string? ExamType = null
)
{
    /// <summary>
    /// The record's constructor does not check Evaluation against this bound.
    /// </summary>
    public const int MaxEvaluationLength = 4000;
}

/// <summary>
/// IsActive is true when omitted.
/// </summary>
public record RoomTeacherDto(string Account, bool IsActive = true);
