namespace ExamSystem.Contracts;

/// <summary>The signed-in account and the role it signs in with (Student, Teacher or Admin).</summary>
public record UserDto(string Account, string Role);

/// <summary>The room an account is placed in for this exam; paper and type follow the student's choice.</summary>
public record RoomAssignmentDto(string RoomCode, string ExamCode, string? PaperCode = null, string? ExamType = null);

/// <summary>What the client tells the server about the machine it signs in from.</summary>
public record DeviceInfo(string Fingerprint, string Os);

public record LoginRequest(string Email, string Password, DeviceInfo Device, string? ExamCode, string AppVersion, string? Role);

/// <summary>
/// A sign-in or refresh answer. MarksKey is Base64 of the 32-byte key marks are sealed under.
/// </summary>
public record AuthResponse(
    string AccessToken,
    string RefreshToken,
    UserDto User,
    RoomAssignmentDto? Room,
    bool Lockdown = true,
    string? MarksKey = null);

public record RefreshRequest(string RefreshToken);
