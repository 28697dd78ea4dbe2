/*
 * Positional records for one room score and for save requests that map string keys to boolean
 * flags.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ExamSystem.Contracts;

/// <summary>
/// IsDraft is the only member with a default, false.
/// </summary>
public record RoomScoreDto(string Account, string ExamType, string PaperCode,
    string Group, decimal Total, bool IsFinal, string GradedBy,
    DateTimeOffset UpdatedAt, bool IsDraft = false);
public record SaveAbsentRequest(IReadOnlyDictionary<string, bool> Absent);
/// <summary>
/// ExamType defaults to null, so callers may omit it.
/// </summary>
public record SaveSignInRequest(IReadOnlyDictionary<string, bool> Allowed,
    string? ExamType = null);
