using System.Net;
using ExamSystem.Client.Services;

namespace ExamSystem.Tests;

public class ApiClientTests
{
    [Fact]
    public async Task Sign_in_keeps_the_marks_key_lockdown_and_room()
    {
        await using var server = await StandIn.StartAsync("--Lockdown", "false");
        var api = new ApiClient(server.Settings);
        Assert.True(api.LockdownEnabled);

        var user = await api.LoginAsync("S1", "pass1", "EX1", "Student");

        Assert.Equal(("s1", "Student"), (user.Account, user.Role));
        Assert.Equal(32, api.MarksKey!.Length);
        Assert.False(api.LockdownEnabled);
        Assert.Equal(("R1", "EX1", "P1"), (api.CurrentRoom!.RoomCode, api.CurrentRoom.ExamCode, api.CurrentRoom.PaperCode));
    }

    [Fact]
    public async Task Refusals_arrive_as_ApiExceptions_with_the_servers_code()
    {
        await using var server = await StandIn.StartAsync();
        var api = new ApiClient(server.Settings);

        var wrong = await Assert.ThrowsAsync<ApiException>(() => api.LoginAsync("s1", "nope", "EX1", "Student"));
        Assert.Equal((HttpStatusCode.Unauthorized, "bad_credentials", "Account or password is incorrect."), (wrong.Status, wrong.Code, wrong.Message));

        var tab = await Assert.ThrowsAsync<ApiException>(() => api.LoginAsync("t1", "teach1", "EX1", "Student"));
        Assert.Equal("wrong_role_tab", tab.Code);
        var code = await Assert.ThrowsAsync<ApiException>(() => api.LoginAsync("s1", "pass1", "EX2", "Student"));
        Assert.StartsWith("You are not in an open exam room", code.Message);
        Assert.Null(api.AccessToken);
    }

    [Fact]
    public async Task An_expired_access_token_is_refreshed_once_and_the_call_retried()
    {
        await using var server = await StandIn.StartAsync("--AccessTokenSeconds", "1");
        var api = new ApiClient(server.Settings);
        await api.LoginAsync("s1", "pass1", "EX1", "Student");
        var first = api.AccessToken;
        await Task.Delay(1300);

        var paper = await api.GetMyPaperAsync();

        Assert.Equal("P1", paper.PaperCode);
        Assert.NotEqual(first, api.AccessToken);
    }

    [Fact]
    public async Task A_refused_refresh_ends_the_session()
    {
        await using var server = await StandIn.StartAsync("--AccessTokenSeconds", "1");
        var api = new ApiClient(server.Settings);
        await api.LoginAsync("s1", "pass1", "EX1", "Student");
        var lost = 0;
        api.SessionLost += () => lost++;
        // Signing out elsewhere withdraws every refresh token of the account.
        var elsewhere = new ApiClient(server.Settings);
        await elsewhere.LoginAsync("s1", "pass1", "EX1", "Student");
        await elsewhere.LogoutAsync();
        await Task.Delay(1300);

        var ended = await Assert.ThrowsAsync<ApiException>(() => api.GetMyPaperAsync());

        Assert.Equal(HttpStatusCode.Unauthorized, ended.Status);
        Assert.Equal("refresh_invalid", ended.Code);
        Assert.Equal(1, lost);
        Assert.Null(api.AccessToken);
    }

    [Fact]
    public async Task Marking_calls_change_what_the_room_reads()
    {
        await using var server = await StandIn.StartAsync();
        var api = new ApiClient(server.Settings);
        await api.LoginAsync("t1", "teach1", "EX1", "Teacher");

        Assert.Equal(["R1", "R2"], (await api.GetRoomsAsync()).Select(r => r.Code).Order());
        await api.SaveAbsentAsync("R1", new Dictionary<string, bool> { ["s2"] = true });
        await api.SaveGroupsAsync("R1", new Dictionary<string, string> { ["s1"] = "G2" });
        var room = await api.ChangePaperAsync("R1", "s1", "G3");
        Assert.Equal(("P2", "P1", "G3"), (room.Students[0].PaperCode, room.Students[0].OtherPaperCode, room.Students[0].Group));
        Assert.True((await api.GetRoomAsync("R1")).Students.Single(s => s.Account == "s2").Absent);

        var marks = new Dictionary<string, decimal> { ["interaction"] = 7.5m };
        await api.SaveScoreAsync("R1", "s1", marks, final: true, "clear", examType: "panel");
        var score = Assert.Single(await api.GetRoomScoresAsync("R1"));
        Assert.Equal(("s1", 7.5m, true, "t1"), (score.Account, score.Total, score.IsFinal, score.GradedBy));
        var final = await Assert.ThrowsAsync<ApiException>(() => api.SaveScoreAsync("R1", "s1", marks, final: false, examType: "panel"));
        Assert.Equal(HttpStatusCode.Conflict, final.Status);

        await api.ReopenScoreAsync("R1", "s1", examType: "panel");
        Assert.False((await api.GetStudentPaperAsync("R1", "s1", examType: "panel")).Group.Single(g => g.Account == "s1").IsFinal);
        Assert.StartsWith("Listen", (await api.GetInstructionAsync("R1")).Text);
    }

    [Fact]
    public async Task Closing_a_students_screen_reaches_the_student()
    {
        await using var server = await StandIn.StartAsync();
        var teacher = new ApiClient(server.Settings);
        await teacher.LoginAsync("t1", "teach1", "EX1", "Teacher");
        var student = new ApiClient(server.Settings);
        await student.LoginAsync("s1", "pass1", "EX1", "Student");

        Assert.False((await student.GetScreenStateAsync()).CloseRequested);
        Assert.True((await teacher.GetRoomScreensAsync("R1")).Single(s => s.Account == "s1").IsOnline);
        await teacher.CloseStudentScreenAsync("R1", "s1");
        Assert.True((await student.GetScreenStateAsync()).CloseRequested);
        await student.ReportScreenClosedAsync();
        Assert.NotNull((await teacher.GetRoomScreensAsync("R1")).Single(s => s.Account == "s1").ClosedAt);
        await teacher.ReopenStudentScreenAsync("R1", "s1");
        Assert.False((await student.GetScreenStateAsync()).CloseRequested);
    }

    [Fact]
    public async Task A_students_choices_are_what_the_server_then_reads()
    {
        await using var server = await StandIn.StartAsync();
        var api = new ApiClient(server.Settings);
        await api.LoginAsync("s1", "pass1", "EX1", "Student");

        await api.ChooseExamTypeAsync("panel");
        Assert.Equal(("panel", "P2"), (api.CurrentRoom!.ExamType, api.CurrentRoom.PaperCode));
        Assert.True((await api.GetMyPartsAsync()).Parts.Single(p => p.ExamType == "panel").Current);

        var paper = await api.GetMyPaperAsync();
        Assert.Equal(("P2", "panel"), (paper.PaperCode, paper.Mode));
        Assert.Equal(paper.Instruction.Length, (await api.GetAssetAsync(paper.Instruction.Sha256)).Length);

        var finished = await api.FinishSpeakingAsync();
        Assert.False(finished.AlreadyFinished);
        Assert.True((await api.FinishSpeakingAsync()).AlreadyFinished);
        Assert.Equal(finished.FinishedAt, (await api.GetMyPaperAsync()).FinishedAt);
    }
}
