using System.Net;
using ExamSystem.Client.Services;

namespace ExamSystem.Tests;

public class LoginTextsTests
{
    /// <summary>
    /// Current is static, so each test resets it to start in English.
    /// </summary>
    public LoginTextsTests() => LoginTexts.Current = "en";

    private static string Describe(HttpStatusCode status, string message, string? code = null, string? examCode = null)
        => LoginTexts.Describe(new ApiException(status, message, code), asTeacher: false, examCode)();

    [Fact]
    public void By_code()
    {
        // The wait is taken from the server's message: 42 here.
        Assert.Contains("Wait 42 seconds", Describe(HttpStatusCode.TooManyRequests, "Wait 42 seconds please", "rate_limited"));
        // With no number in the message, the wait shown is 60 seconds.
        Assert.Contains("Wait 60 seconds", Describe(HttpStatusCode.BadRequest, "slow down", "rate_limited"));
        Assert.StartsWith("This account is already signed in", Describe(HttpStatusCode.Conflict, "x", "seat_taken"));
        Assert.StartsWith("Could not reach your school's account server. Sign in with the password on the slip",
            Describe(HttpStatusCode.BadGateway, "use the SLIP", "directory_unavailable"));
        Assert.Contains("(2.4.1)", Describe(HttpStatusCode.BadRequest, "This server needs version 2.4.1", "client_version"));
        // Without a dotted version in the message, the server's wording is passed through
        // unchanged.
        Assert.Equal("needs version 3", Describe(HttpStatusCode.BadRequest, "needs version 3", "client_version"));
        Assert.Contains("Teacher tab", Describe(HttpStatusCode.Forbidden, "Use the Teacher tab", "wrong_role_tab"));
        // Only the capitalised "Teacher tab" in the message keeps the Teacher tab hint here.
        Assert.Contains("Student tab", Describe(HttpStatusCode.Forbidden, "use the teacher tab", "wrong_role_tab"));
    }

    [Fact]
    public void By_wording()
    {
        // The caller's exam code replaces the one quoted by the server. A whitespace-only code
        // gives the generic wording.
        Assert.Equal("Exam “E7” has not been opened yet. Tell your invigilator.",
            Describe(HttpStatusCode.Forbidden, "Exam “X” has not been opened yet.", examCode: "E7"));
        Assert.Equal("This exam has not been opened yet. Tell your invigilator.",
            Describe(HttpStatusCode.Forbidden, "Exam “X” has not been opened yet.", examCode: " "));
        Assert.StartsWith("You are not in an open exam room for this exam code. Check",
            Describe(HttpStatusCode.Forbidden, "You are not in an open exam room for this exam code (E1)."));
        Assert.StartsWith("You are not assigned to any exam room",
            Describe(HttpStatusCode.Forbidden, "You are not assigned to any exam room for this exam code."));
        // Matched on wording despite the trailing "!".
        Assert.Equal("Account or password is incorrect.", Describe(HttpStatusCode.BadRequest, "Account or password is incorrect!"));
    }

    [Fact]
    public void By_status()
    {
        // A 401 always means a bad account or password, whatever the message says.
        Assert.Equal("Account or password is incorrect.", Describe(HttpStatusCode.Unauthorized, "anything"));
        Assert.StartsWith("The exam server does not recognise this request (404)", Describe(HttpStatusCode.NotFound, "Error 404"));
        Assert.Contains("(503)", Describe(HttpStatusCode.ServiceUnavailable, "Error 503"));
        Assert.Contains("(507)", Describe((HttpStatusCode)507, "Error 507"));
        Assert.StartsWith("The exam server did not answer in time", Describe(HttpStatusCode.GatewayTimeout, "Error 504"));
        // A bare "Error 400" is replaced by a status-based sentence. A real message such as "Disk
        // full" is shown as is.
        Assert.Equal("The exam server answered with error 400. Tell your invigilator.", Describe(HttpStatusCode.BadRequest, "Error 400"));
        Assert.Equal("Disk full", Describe(HttpStatusCode.InternalServerError, "Disk full"));
    }

    [Fact]
    public void A_described_error_follows_a_later_language_choice()
    {
        // Built in English, read after switching to Vietnamese: the text follows the later choice.
        var text = LoginTexts.Describe(new ApiException(HttpStatusCode.Unauthorized, "no"), false, null);
        LoginTexts.Current = "vi";
        Assert.Equal("Tài khoản hoặc mật khẩu không đúng.", text());
    }
}
