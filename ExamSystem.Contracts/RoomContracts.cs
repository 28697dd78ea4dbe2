/*
 * Immutable records for exam rooms: a full view with teacher and student lists, a lighter summary
 * holding only counts, and named groups tied to a paper code.
 */
namespace ExamSystem.Contracts;

public record SaveGroupsRequest(IReadOnlyDictionary<string, string> Groups);
public record RoomGroupDto(string Name, string PaperCode, IReadOnlyList<RoomStudentDto> Students);

/// <summary>
/// The last three parameters default to null and false, so constructors may leave them out.
/// </summary>
public record RoomDto(
    string Code,
    string ExamCode,
    string Status,
    DateTimeOffset? OpenAt,
    DateTimeOffset? CloseAt,
    IReadOnlyList<RoomTeacherDto> Teachers,
    IReadOnlyList<RoomStudentDto> Students,
    DateTimeOffset UpdatedAt,
    IReadOnlyList<string>? ExamTypes = null,
    bool AllowChangePaper = false,
    bool RegradeAllowed = false);
public record RoomSummaryDto(
    string Code,
    string ExamCode,
    string Status,
    DateTimeOffset? OpenAt,
    DateTimeOffset? CloseAt,
    int TeacherCount,
    int StudentCount,
    DateTimeOffset UpdatedAt);
