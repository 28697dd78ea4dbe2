/*
 * Positional record for one student in a room; only FullName and Account are required, and every
 * other member has a default value.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ExamSystem.Contracts;

public record RoomStudentDto(string FullName, string Account,
    string? PaperCode = null, bool IsActive = true,
    string? Group = null, bool PanelAllowed = true,
    bool IndividualAllowed = false,
    string? ExamType = null,
    string? OtherPaperCode = null,
    bool Absent = false,
    IReadOnlyList<string>? PaperChangePending = null);
