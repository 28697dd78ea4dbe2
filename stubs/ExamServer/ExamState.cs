// Stands in for the exam server, which is not part of this project: the exam's state, held in
// memory and seeded from seed.json. What a call changes is what later calls read.
using System.Security.Cryptography;
using ExamSystem.Contracts;

namespace ExamServer;

public sealed record SeedUser(string Account, string Password, string Role);

public sealed record SeedPaper(string Code, string Mode, int TimeAllowMin, decimal TotalWeightedScore,
    List<ScoringCriterionDto> Criteria);

public sealed record SeedRoom(string Code, string Status, List<string> ExamTypes, bool AllowChangePaper,
    string Instruction, List<RoomTeacherDto> Teachers, List<RoomStudentDto> Students);

public sealed record Seed(string ServerName, string ExamCode, string ExamName, string Language,
    List<SeedUser> Users, List<SeedPaper> Papers, List<SeedRoom> Rooms, int ToneSeconds = 3);

/// <summary>A refusal, sent as the { error, code } body the client reads.</summary>
public sealed class Refusal(int status, string error, string? code = null) : Exception(error)
{
    public int Status { get; } = status;
    public string? Code { get; } = code;
}

public sealed class ExamState
{
    private readonly Lock _lock = new();
    private readonly Seed _seed;
    private readonly Dictionary<string, RoomDto> _rooms = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, string> _instructions = new(StringComparer.OrdinalIgnoreCase);
    // Scores by "room|account|examType".
    private readonly Dictionary<string, (string ExamType, GradedStudentDto Score)> _scores = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, StudentScreenDto> _screens = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, (string Account, DateTimeOffset Expires)> _access = new();
    private readonly Dictionary<string, string> _refresh = new();

    public ExamState(Seed seed)
    {
        _seed = seed;
        foreach (var room in seed.Rooms)
        {
            _rooms[room.Code] = new RoomDto(room.Code, seed.ExamCode, room.Status, null, null, room.Teachers,
                room.Students, DateTimeOffset.UtcNow, room.ExamTypes, room.AllowChangePaper);
            _instructions[room.Code] = room.Instruction;
        }
        Tone = Wave.Tone(seed.ToneSeconds);
        ToneSha256 = ScreenPackManifest.HashOf(Tone);
    }

    public string ExamCode => _seed.ExamCode;

    /// <summary>The exam's marks key, made once for the exam.</summary>
    public byte[] MarksKey { get; } = ScoreSeal.CreateKey();

    /// <summary>The one audio asset: the papers' instruction, a tone kept under its SHA-256.</summary>
    public byte[] Tone { get; }
    public string ToneSha256 { get; }

    // --- sign-in ---

    public AuthResponse Login(LoginRequest request, bool lockdown)
    {
        if (string.IsNullOrWhiteSpace(request.Email) || string.IsNullOrEmpty(request.Password))
            throw new Refusal(400, "Account or password is missing.");
        var user = _seed.Users.FirstOrDefault(u => Same(u.Account, request.Email.Trim()));
        if (user is null || user.Password != request.Password)
            throw new Refusal(401, "Account or password is incorrect.", "bad_credentials");

        var teacher = user.Role is "Teacher" or "Admin";
        if (request.Role is { } tab && user.Role != "Admin" && !Same(tab, user.Role))
            throw new Refusal(403, $"This account signs in on the {user.Role} tab.", "wrong_role_tab");
        if (string.IsNullOrWhiteSpace(request.ExamCode))
            throw new Refusal(400, "Enter the exam code.", "exam_code_required");

        lock (_lock)
        {
            var room = Same(request.ExamCode.Trim(), _seed.ExamCode)
                ? _rooms.Values.FirstOrDefault(r => teacher
                    ? user.Role == "Admin" || r.Teachers.Any(t => t.IsActive && Same(t.Account, user.Account))
                    : r.Status == "open" && r.Students.Any(s => s.IsActive && Same(s.Account, user.Account)))
                : null;
            if (room is null)
                throw new Refusal(403, teacher
                    ? "You are not assigned to any exam room for this exam code."
                    : "You are not in an open exam room for this exam code.");

            return Issue(user, room, lockdown);
        }
    }

    public AuthResponse Refresh(string refreshToken, bool lockdown)
    {
        lock (_lock)
        {
            // A refresh token is good once: the answer carries its successor.
            if (!_refresh.Remove(refreshToken, out var account))
                throw new Refusal(401, "Your session has ended. Sign in again.", "refresh_invalid");
            var user = _seed.Users.First(u => Same(u.Account, account));
            var room = _rooms.Values.FirstOrDefault(r => r.Students.Any(s => Same(s.Account, account))
                                                        || r.Teachers.Any(t => Same(t.Account, account)));
            return Issue(user, room, lockdown);
        }
    }

    public TimeSpan AccessLifetime { get; init; } = TimeSpan.FromMinutes(15);

    /// <summary>A fresh token pair, with the room the account sits in and, for a student, their paper.</summary>
    private AuthResponse Issue(SeedUser user, RoomDto? room, bool lockdown)
    {
        var access = Token();
        var refresh = Token();
        _access[access] = (user.Account, DateTimeOffset.UtcNow + AccessLifetime);
        _refresh[refresh] = user.Account;
        var student = room?.Students.FirstOrDefault(s => Same(s.Account, user.Account));
        var assignment = room is null ? null : new RoomAssignmentDto(room.Code, room.ExamCode, student?.PaperCode, student?.ExamType);
        return new AuthResponse(access, refresh, new UserDto(user.Account, user.Role), assignment, lockdown,
            Convert.ToBase64String(MarksKey));
    }

    public void Logout(string accessToken)
    {
        lock (_lock)
        {
            if (!_access.Remove(accessToken, out var session)) return;
            foreach (var stale in _refresh.Where(r => Same(r.Value, session.Account)).Select(r => r.Key).ToList())
                _refresh.Remove(stale);
        }
    }

    /// <summary>The signed-in account behind a bearer token, or a 401 the client refreshes on.</summary>
    public SeedUser Caller(string? accessToken)
    {
        lock (_lock)
        {
            if (accessToken is null || !_access.TryGetValue(accessToken, out var session) || session.Expires < DateTimeOffset.UtcNow)
                throw new Refusal(401, "Sign in first.", "token_expired");
            return _seed.Users.First(u => Same(u.Account, session.Account));
        }
    }

    // --- marking ---

    public List<RoomSummaryDto> Rooms(SeedUser teacher)
    {
        RequireTeacher(teacher);
        lock (_lock)
            return _rooms.Values
                .Where(r => teacher.Role == "Admin" || r.Teachers.Any(t => Same(t.Account, teacher.Account)))
                .Select(r => new RoomSummaryDto(r.Code, r.ExamCode, r.Status, r.OpenAt, r.CloseAt,
                    r.Teachers.Count, r.Students.Count, r.UpdatedAt))
                .ToList();
    }

    public RoomDto Room(SeedUser teacher, string code)
    {
        RequireTeacher(teacher);
        lock (_lock) return Find(code);
    }

    public List<RoomScoreDto> Scores(SeedUser teacher, string code)
    {
        RequireTeacher(teacher);
        lock (_lock)
        {
            var room = Find(code);
            return _scores.Where(s => s.Key.StartsWith(room.Code + "|", StringComparison.OrdinalIgnoreCase))
                .Select(s => new RoomScoreDto(s.Value.Score.Account, s.Value.ExamType, s.Value.Score.PaperCode,
                    room.Students.FirstOrDefault(x => Same(x.Account, s.Value.Score.Account))?.Group ?? "",
                    s.Value.Score.Total, s.Value.Score.IsFinal, s.Value.Score.GradedBy,
                    s.Value.Score.UpdatedAt ?? DateTimeOffset.UtcNow, IsDraft: !s.Value.Score.IsFinal))
                .ToList();
        }
    }

    /// <summary>Changes each named student of a room and returns the room as it now stands.</summary>
    public RoomDto ChangeStudents<T>(SeedUser teacher, string code, IReadOnlyDictionary<string, T> values,
        Func<RoomStudentDto, T, RoomStudentDto> change)
    {
        RequireTeacher(teacher);
        var byAccount = values.ToDictionary(v => v.Key, v => v.Value, StringComparer.OrdinalIgnoreCase);
        lock (_lock)
        {
            var room = Find(code);
            var students = room.Students.Select(s => byAccount.TryGetValue(s.Account, out var v) ? change(s, v) : s).ToList();
            return _rooms[room.Code] = room with { Students = students, UpdatedAt = DateTimeOffset.UtcNow };
        }
    }

    public RoomDto ChangePaper(SeedUser teacher, string code, ChangePaperRequest request)
    {
        if (!Room(teacher, code).AllowChangePaper)
            throw new Refusal(403, "This room does not allow changing papers.");
        return ChangeStudents(teacher, code, new Dictionary<string, string?> { [request.Account ?? ""] = request.Group }, (s, group) => s with
        {
            PaperCode = s.OtherPaperCode ?? s.PaperCode,
            OtherPaperCode = s.PaperCode,
            Group = group ?? s.Group,
        });
    }

    public TeacherPaperDto StudentPaper(SeedUser teacher, string code, string account, string? examType)
    {
        RequireTeacher(teacher);
        lock (_lock)
        {
            var room = Find(code);
            var student = Student(room, account);
            var type = examType ?? student.ExamType ?? Paper(student.PaperCode).Mode;
            var paper = PaperFor(student, type);
            var group = room.Students
                .Where(s => type == "panel" && s.Group is not null && s.Group == student.Group)
                .Select(s => _scores.GetValueOrDefault(ScoreKey(room.Code, s.Account, type)).Score
                             ?? new GradedStudentDto(s.FullName, s.Account, PaperFor(s, type).Code, new Dictionary<string, decimal>(),
                                 false, 0, null, null, ""))
                .ToList();
            return new TeacherPaperDto(room.Code, student.Account, student.FullName, room.ExamCode, _seed.ExamName,
                _seed.Language, type, paper.Code, paper.TimeAllowMin, [], paper.Criteria,
                _seed.Papers.Sum(p => p.TotalWeightedScore), group, type == "panel", [], paper.TotalWeightedScore);
        }
    }

    public InstructionDto Instruction(SeedUser teacher, string code)
    {
        RequireTeacher(teacher);
        lock (_lock)
            return new InstructionDto(_seed.ExamCode, _seed.ExamName, [], _instructions[Find(code).Code]);
    }

    public GradedStudentDto SaveScore(SeedUser teacher, string code, string account, SaveScoreRequest request)
    {
        RequireTeacher(teacher);
        if (request.Evaluation is { Length: > SaveScoreRequest.MaxEvaluationLength })
            throw new Refusal(400, $"The evaluation is longer than {SaveScoreRequest.MaxEvaluationLength} characters.");
        lock (_lock)
        {
            var room = Find(code);
            var student = Student(room, account);
            var type = request.ExamType ?? student.ExamType ?? Paper(student.PaperCode).Mode;
            var key = ScoreKey(room.Code, student.Account, type);
            var before = _scores.GetValueOrDefault(key).Score;
            if (before is { IsFinal: true })
                throw new Refusal(409, "This score is final. Reopen it before changing it.", "score_final");

            var now = DateTimeOffset.UtcNow;
            var score = new GradedStudentDto(student.FullName, student.Account, PaperFor(student, type).Code, request.Marks,
                request.Final, Marks.RoundTotal(request.Marks.Values.Sum()), now, request.Final ? now : null,
                teacher.Account, before?.ReopenedAt, request.Evaluation);
            _scores[key] = (type, score);
            return score;
        }
    }

    public void ReopenScore(SeedUser teacher, string code, string account, string? examType)
    {
        RequireTeacher(teacher);
        lock (_lock)
        {
            var room = Find(code);
            var key = _scores.Keys.FirstOrDefault(k => k.StartsWith(ScoreKey(room.Code, account, examType ?? ""), StringComparison.OrdinalIgnoreCase))
                      ?? throw new Refusal(404, $"{account} has no score to reopen.");
            var (type, score) = _scores[key];
            _scores[key] = (type, score with { IsFinal = false, FinalizedAt = null, ReopenedAt = DateTimeOffset.UtcNow });
        }
    }

    // --- the invigilator's view of the students' screens ---

    public List<StudentScreenDto> Screens(SeedUser teacher, string code)
    {
        RequireTeacher(teacher);
        lock (_lock)
            return Find(code).Students.Select(Screen).ToList();
    }

    public StudentScreenDto SetCloseRequest(SeedUser teacher, string code, string account, bool close)
    {
        RequireTeacher(teacher);
        lock (_lock)
        {
            var screen = Screen(Student(Find(code), account));
            return _screens[screen.Account] = close
                ? screen with { CloseRequestedAt = DateTimeOffset.UtcNow }
                : screen with { CloseRequestedAt = null, ClosedAt = null };
        }
    }

    // --- the student's own screen ---

    public SpeakingPaperDto MyPaper(SeedUser user)
    {
        lock (_lock)
        {
            var (room, student) = Mine(user);
            var paper = Paper(student.PaperCode);
            return new SpeakingPaperDto(room.ExamCode, _seed.ExamName, _seed.Language, student.ExamType ?? paper.Mode,
                paper.Code, paper.TimeAllowMin, [], new AssetRefDto(ToneSha256, Tone.Length, "audio/wav", ".wav"),
                Screen(student).FinishedAt);
        }
    }

    public MyPartsDto MyParts(SeedUser user)
    {
        lock (_lock)
        {
            var (room, student) = Mine(user);
            var current = student.ExamType ?? Paper(student.PaperCode).Mode;
            var parts = (room.ExamTypes ?? []).Select(type => new ExamPartDto(type,
                type == "panel" ? student.PanelAllowed : student.IndividualAllowed,
                _scores.ContainsKey(ScoreKey(room.Code, student.Account, type)),
                type == current)).ToList();
            return new MyPartsDto(room.ExamCode, room.Code, parts);
        }
    }

    public ExamTypeChoiceResultDto ChooseExamType(SeedUser user, string examType)
    {
        lock (_lock)
        {
            var (room, student) = Mine(user);
            if (!(room.ExamTypes ?? []).Contains(examType))
                throw new Refusal(400, $"This room has no “{examType}” part.");
            var paper = PaperFor(student, examType).Code;
            _rooms[room.Code] = room with
            {
                Students = room.Students.Select(s => s == student ? s with { ExamType = examType, PaperCode = paper } : s).ToList(),
            };
            return new ExamTypeChoiceResultDto(examType, paper);
        }
    }

    public SpeakingFinishDto Finish(SeedUser user)
    {
        lock (_lock)
        {
            var screen = Screen(Mine(user).Student);
            if (screen.FinishedAt is { } done) return new SpeakingFinishDto(done, AlreadyFinished: true);
            var now = DateTimeOffset.UtcNow;
            _screens[screen.Account] = screen with { FinishedAt = now };
            return new SpeakingFinishDto(now, AlreadyFinished: false);
        }
    }

    /// <summary>The student's screen asks whether to close; asking counts as being seen.</summary>
    public SpeakingScreenDto ScreenState(SeedUser user)
    {
        lock (_lock)
        {
            var screen = Screen(Mine(user).Student);
            var now = DateTimeOffset.UtcNow;
            _screens[screen.Account] = screen with { OpenedAt = screen.OpenedAt ?? now, LastSeenAt = now };
            return new SpeakingScreenDto(screen.CloseRequestedAt is not null,
                screen.CloseRequestedAt is null ? "" : "Your invigilator closed this screen.");
        }
    }

    public void ScreenClosed(SeedUser user)
    {
        lock (_lock)
        {
            var screen = Screen(Mine(user).Student);
            _screens[screen.Account] = screen with { ClosedAt = DateTimeOffset.UtcNow };
        }
    }

    // --- lookups, under the lock ---

    private static bool Same(string? a, string? b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    private static string ScoreKey(string room, string account, string type) => $"{room}|{account}|{type}";

    private static string Token() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));

    private static void RequireTeacher(SeedUser user)
    {
        if (user.Role is not ("Teacher" or "Admin"))
            throw new Refusal(403, "Only teachers can do this.");
    }

    private RoomDto Find(string code) =>
        _rooms.GetValueOrDefault(code) ?? throw new Refusal(404, $"There is no room “{code}”.");

    private static RoomStudentDto Student(RoomDto room, string account) =>
        room.Students.FirstOrDefault(s => Same(s.Account, account))
        ?? throw new Refusal(404, $"{account} is not in room {room.Code}.");

    private SeedPaper Paper(string? code) => _seed.Papers.FirstOrDefault(p => Same(p.Code, code)) ?? _seed.Papers[0];

    /// <summary>The student's own paper of that exam type, else the exam's, else the one they sit now.</summary>
    private SeedPaper PaperFor(RoomStudentDto student, string type) =>
        _seed.Papers.Where(p => p.Mode == type)
            .OrderBy(p => Same(p.Code, student.PaperCode) || Same(p.Code, student.OtherPaperCode) ? 0 : 1)
            .FirstOrDefault() ?? Paper(student.PaperCode);

    private (RoomDto Room, RoomStudentDto Student) Mine(SeedUser user)
    {
        foreach (var room in _rooms.Values)
            if (room.Students.FirstOrDefault(s => Same(s.Account, user.Account)) is { } student)
                return (room, student);
        throw new Refusal(403, "Your account is not assigned to any open exam room.");
    }

    /// <summary>A student's screen as it stands now: their paper now, online if seen in the last 30 seconds.</summary>
    private StudentScreenDto Screen(RoomStudentDto student)
    {
        var screen = _screens.GetValueOrDefault(student.Account)
                     ?? new StudentScreenDto(student.Account, student.FullName, null, null, null, false, null, null);
        return screen with { PaperCode = student.PaperCode ?? "", IsOnline = screen.LastSeenAt > DateTimeOffset.UtcNow.AddSeconds(-30) };
    }
}
