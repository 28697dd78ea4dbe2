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
    public async Task A_refusal_arrives_as_an_ApiException_with_the_servers_code()
    {
        await using var server = await StandIn.StartAsync();
        var api = new ApiClient(server.Settings);

        var wrong = await Assert.ThrowsAsync<ApiException>(() => api.LoginAsync("s1", "nope", "EX1", "Student"));
        Assert.Equal((HttpStatusCode.Unauthorized, "bad_credentials", "Account or password is incorrect."), (wrong.Status, wrong.Code, wrong.Message));
        Assert.Null(api.AccessToken);
    }

    [Fact]
    public async Task An_expired_access_token_is_refreshed_once_and_the_call_retried()
    {
        await using var server = await StandIn.StartAsync("--AccessTokenSeconds", "1");
        var api = await server.SignInAsync();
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
        var api = await server.SignInAsync();
        var lost = 0;
        api.SessionLost += () => lost++;
        // Signing out elsewhere withdraws every refresh token of the account.
        await (await server.SignInAsync()).LogoutAsync();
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
        var api = await server.SignInAsync("t1", "teach1", "Teacher");

        Assert.Equal(["R1", "R2"], (await api.GetRoomsAsync()).Select(r => r.Code).Order());
        await api.SaveAbsentAsync("R1", new Dictionary<string, bool> { ["s2"] = true });
        Assert.True((await api.GetRoomAsync("R1", "EX1")).Students.Single(s => s.Account == "s2").Absent);
        var room = await api.ChangePaperAsync("R1", "s1", "G3");
        Assert.Equal(("P2", "G3"), (room.Students[0].PaperCode, room.Students[0].Group));

        await api.SaveScoreAsync("R1", "s1", new Dictionary<string, decimal> { ["interaction"] = 7.5m }, final: true, examType: "panel");
        var score = Assert.Single(await api.GetRoomScoresAsync("R1"));
        Assert.Equal(("s1", 7.5m, true), (score.Account, score.Total, score.IsFinal));
        await api.ReopenScoreAsync("R1", "s1", "EX1", "panel");
        Assert.False((await api.GetStudentPaperAsync("R1", "s1", "EX1", "panel")).Group.Single(g => g.Account == "s1").IsFinal);
    }

    [Fact]
    public async Task Closing_a_students_screen_reaches_the_student()
    {
        await using var server = await StandIn.StartAsync();
        var teacher = await server.SignInAsync("t1", "teach1", "Teacher");
        var student = await server.SignInAsync();

        Assert.False((await student.GetScreenStateAsync()).CloseRequested);
        await teacher.CloseStudentScreenAsync("R1", "s1");
        Assert.True((await student.GetScreenStateAsync()).CloseRequested);
        await student.ReportScreenClosedAsync();
        Assert.NotNull((await teacher.GetRoomScreensAsync("R1")).Single(s => s.Account == "s1").ClosedAt);
    }

    [Fact]
    public async Task A_students_choices_are_what_the_server_then_reads()
    {
        await using var server = await StandIn.StartAsync();
        var api = await server.SignInAsync();

        await api.ChooseExamTypeAsync("panel");
        Assert.Equal(("panel", "P2"), (api.CurrentRoom!.ExamType, api.CurrentRoom.PaperCode));

        var paper = await api.GetMyPaperAsync();
        Assert.Equal(("P2", "panel"), (paper.PaperCode, paper.Mode));
        Assert.Equal(paper.Instruction.Length, (await api.GetAssetAsync(paper.Instruction.Sha256)).Length);

        var finished = await api.FinishSpeakingAsync();
        Assert.Equal(finished.FinishedAt, (await api.GetMyPaperAsync()).FinishedAt);
    }
}
