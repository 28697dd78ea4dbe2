namespace ExamSystem.Contracts;

/// <summary>Request to save an exam room with its schedule, teachers and students.</summary>
public record SaveRoomRequest(
    string Code,
    string ExamCode,
    string Status = "draft",
    DateTimeOffset? OpenAt = null,
    DateTimeOffset? CloseAt = null,
    IReadOnlyList<RoomTeacherDto>? Teachers = null,
    IReadOnlyList<RoomStudentDto>? Students = null);
