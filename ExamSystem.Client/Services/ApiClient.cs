using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using ExamSystem.Contracts;

namespace ExamSystem.Client.Services;

/// <summary>
/// A typed client for the exam-system server, holding the session's tokens and transparently
/// re-authenticating on an expired access token by using the refresh token once.
/// </summary>
public class ApiClient
{
    // Shared so a "can we reach that address?" probe never opens a second connection pool.
    static readonly HttpClient Reach = new() { Timeout = Timeout.InfiniteTimeSpan };

    static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Every request made through this client gives up after 8 seconds; the probe below uses its
    /// own client instead.
    /// </summary>
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(8) };
    /// <summary>
    /// One holder at a time, so two refreshes never send the same refresh token concurrently.
    /// </summary>
    private readonly SemaphoreSlim _refreshGate = new(1, 1);
    private string? _accessToken;
    private string? _refreshToken;

    // Lockdown defaults on (fail closed) until the server has said otherwise at sign-in.
    public bool LockdownEnabled { get; private set; } = true;

    public ApiClient(ClientSettings settings)
    {
        BaseUrl = settings.ServerUrl.TrimEnd('/');
    }

    public string BaseUrl { get; private set; }

    Uri Url(string path) => new(BaseUrl + "/" + path.TrimStart('/'));

    /// <summary>Point this client at another server, e.g. carried over from the host page.</summary>
    public void UseServer(string baseUrl)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(baseUrl);
        // The tokens belong to the server that issued them, so the address is fixed once a session
        // exists.
        if (_accessToken != null)
            throw new InvalidOperationException("Cannot change server after signing in.");
        var normalised = baseUrl.TrimEnd('/');
        if (!Uri.TryCreate(normalised, UriKind.Absolute, out _))
            throw new ArgumentException($"“{baseUrl}” is not a valid server address.", nameof(baseUrl));
        BaseUrl = normalised;
    }

    /// <summary>
    /// True when something that speaks this server's API answers at this address.
    /// </summary>
    public static async Task<bool> ReachableAsync(string baseUrl, TimeSpan timeout, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(baseUrl)) return false;
        if (!Uri.TryCreate(baseUrl.TrimEnd('/') + "/api/server-info", UriKind.Absolute, out var url)) return false;
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // Reach has no timeout of its own, so this is the only limit on the probe; the caller's
        // token can still end it sooner.
        cts.CancelAfter(timeout);
        try
        {
            // Only the headers are awaited; the answer rests on the status code alone.
            using var resp = await Reach.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cts.Token);
            return resp.IsSuccessStatusCode;
        }
        catch
        {
            // Any failure, including a timeout or the caller cancelling, counts as unreachable
            // rather than throwing.
            return false;
        }
    }

    public UserDto? CurrentUser { get; private set; }

    /// <summary>The exam room the signed-in teacher is locked to, if any.</summary>
    public RoomAssignmentDto? CurrentRoom { get; private set; }

    /// <summary>The 32-byte key delivered at sign-in, if the server sent a valid one.</summary>
    public byte[]? MarksKey { get; private set; }

    public string? AccessToken => _accessToken;

    /// <summary>Fires when the session has definitively ended and the user must sign in again.</summary>
    public event Action? SessionLost;

    public async Task<UserDto> LoginAsync(string email, string password, string? examCode = null, string? role = null, CancellationToken ct = default)
    {
        var req = new LoginRequest(email, password, new DeviceInfo(DeviceIdentity.Fingerprint, DeviceIdentity.OsLabel), examCode, AppVersion.Current, role);
        using var response = await _http.PostAsJsonAsync(Url("/api/auth/login"), req, JsonOptions, ct);
        if (!response.IsSuccessStatusCode)
            throw await ReadErrorAsync(response, ct);

        var auth = await response.Content.ReadFromJsonAsync<AuthResponse>(JsonOptions, ct)
                   ?? throw new ApiException(HttpStatusCode.InternalServerError, "The server returned an empty response.");
        _accessToken = auth.AccessToken;
        _refreshToken = auth.RefreshToken;
        CurrentUser = auth.User;
        CurrentRoom = auth.Room;
        LockdownEnabled = auth.Lockdown;
        // Cleared first so a key from an earlier sign-in never survives one that sent no key or a
        // bad one.
        MarksKey = null;
        if (auth.MarksKey is { Length: > 0 } keyB64)
        {
            try
            {
                var keyBytes = Convert.FromBase64String(keyB64);
                // A decoded key of any other length is dropped, leaving MarksKey null.
                if (keyBytes.Length == 32) MarksKey = keyBytes;
            }
            catch (FormatException) { /* not valid base64: no key is kept */ }
        }
        return auth.User;
    }

    public async Task LogoutAsync(CancellationToken ct = default)
    {
        try
        {
            // With no access token there is no server session to end, so only the local state is
            // cleared.
            if (_accessToken is not null)
                await SendNoContentAsync(HttpMethod.Post, "/api/auth/logout", ct);
        }
        catch
        {
            /* ignore - the local session is cleared regardless */
        }
        finally
        {
            // Cleared even when the server call failed or was cancelled.
            _accessToken = null;
            _refreshToken = null;
            CurrentUser = null;
            CurrentRoom = null;
        }
    }

    // Serialised so several simultaneous requests that all see a 401 trigger one refresh round-trip, not several.
    private async Task RefreshAsync(CancellationToken ct)
    {
        await _refreshGate.WaitAsync(ct);
        try
        {
            // Null here after sign-out or after an earlier refresh was refused for good.
            if (_refreshToken is null)
                throw new ApiException(HttpStatusCode.Unauthorized, "Not signed in.");

            using var response = await _http.PostAsJsonAsync(Url("/api/auth/refresh"), new RefreshRequest(_refreshToken), JsonOptions, ct);
            if (!response.IsSuccessStatusCode)
            {
                var error = await ReadErrorAsync(response, ct);
                // Only drop the whole session when the server has given a definitive answer: the refresh
                // token is genuinely gone or invalid. A timeout, a 429 rate-limit, or a 5xx from the server
                // must not be mistaken for that, which would sign the student out. We just surface the error
                // and let a later request retry with the same, still-valid token.
                if (RefreshRefusedForGood(response.StatusCode))
                {
                    // Both tokens go, so later requests carry no bearer header and SendAsync no
                    // longer tries a refresh.
                    _accessToken = null;
                    _refreshToken = null;
                }
                throw error;
            }

            var auth = (await response.Content.ReadFromJsonAsync<AuthResponse>(JsonOptions, ct))!;
            _accessToken = auth.AccessToken;
            _refreshToken = auth.RefreshToken;
            // User and room are renewed with the tokens; LockdownEnabled and MarksKey keep their
            // sign-in values.
            CurrentUser = auth.User;
            CurrentRoom = auth.Room;
        }
        finally
        {
            _refreshGate.Release();
        }
    }

    // --- Exam marking ---

    public Task<List<RoomSummaryDto>> GetRoomsAsync(CancellationToken ct = default)
        => GetAsync<List<RoomSummaryDto>>("/api/rooms", ct);

    /// <summary>The roll of a room, with what each has already entered.</summary>
    /// <param name="examCode">
    /// Which exam as well as which room. Two live exams can share a room number,
    /// so the marker names which one it is opening; left out, the server answers
    /// with the current exam.
    /// </param>
    public Task<RoomDto> GetRoomAsync(string code, string? examCode = null, CancellationToken ct = default)
        => GetAsync<RoomDto>($"/api/rooms/{Uri.EscapeDataString(code)}{Which(examCode)}", ct);

    /// <summary>
    /// A blank code adds nothing to the path, so the server picks the current exam.
    /// </summary>
    static string Which(string? examCode)
        => string.IsNullOrWhiteSpace(examCode) ? "" : "?examCode=" + Uri.EscapeDataString(examCode);

    public Task<List<RoomScoreDto>> GetRoomScoresAsync(string roomCode, string? examCode = null, CancellationToken ct = default)
        => GetAsync<List<RoomScoreDto>>($"/api/rooms/{Uri.EscapeDataString(roomCode)}/scores{Which(examCode)}", ct);

    public Task<RoomDto> SaveAbsentAsync(string roomCode, IReadOnlyDictionary<string, bool> absent, string? examCode = null, CancellationToken ct = default)
        => PutAsync<RoomDto>($"/api/rooms/{Uri.EscapeDataString(roomCode)}/absent{Which(examCode)}", new SaveAbsentRequest(absent), ct);

    // The examType names which exam type the sign-in is for.
    public Task<RoomDto> SaveSignInAsync(string roomCode, IReadOnlyDictionary<string, bool> allowed,
        string? examType = null, string? examCode = null, CancellationToken ct = default)
        => PutAsync<RoomDto>($"/api/rooms/{Uri.EscapeDataString(roomCode)}/sign-in{Which(examCode)}", new SaveSignInRequest(allowed, examType), ct);

    public Task<RoomDto> ChangePaperAsync(string roomCode, string account, string group, string? examCode = null, CancellationToken ct = default)
        => PostAsync<RoomDto>($"/api/rooms/{Uri.EscapeDataString(roomCode)}/change-paper{Which(examCode)}", JsonContent.Create(new ChangePaperRequest(account, group), options: JsonOptions), ct);

    public Task<RoomDto> SaveGroupsAsync(string roomCode, IReadOnlyDictionary<string, string> groups, string? examCode = null, CancellationToken ct = default)
        => PutAsync<RoomDto>($"/api/rooms/{Uri.EscapeDataString(roomCode)}/groups{Which(examCode)}", new SaveGroupsRequest(groups), ct);

    /// <summary>The signed-in paper a student has been given for the current exam.</summary>
    public Task<SpeakingPaperDto> GetMyPaperAsync(CancellationToken ct = default)
        => GetAsync<SpeakingPaperDto>("/api/speaking/my-paper", ct);

    /// <summary>
    /// Records the student's choice of exam type and returns the paper that goes with it.
    /// </summary>
    public async Task<ExamTypeChoiceResultDto> ChooseExamTypeAsync(string examType, CancellationToken ct = default)
    {
        var result = await PostAsync<ExamTypeChoiceResultDto>("/api/speaking/exam-type", JsonContent.Create(new ExamTypeChoiceDto(examType), options: JsonOptions), ct);
        if (CurrentRoom is { } r)
            CurrentRoom = r with { PaperCode = result.PaperCode ?? r.PaperCode, ExamType = result.ExamType };
        return result;
    }

    /// <summary>Ends the student's sitting.</summary>
    public Task<SpeakingFinishDto> FinishSpeakingAsync(CancellationToken ct = default)
        => PostAsync<SpeakingFinishDto>("/api/speaking/finish", content: null, ct);

    // --- the speaking-screen lifecycle ---

    public Task<SpeakingScreenDto> GetScreenStateAsync(CancellationToken ct = default)
        => GetAsync<SpeakingScreenDto>("/api/speaking/screen", ct);

    public Task ReportScreenClosedAsync(CancellationToken ct = default)
        => SendNoContentAsync(HttpMethod.Post, "/api/speaking/screen-closed", ct);

    public Task<List<StudentScreenDto>> GetRoomScreensAsync(string roomCode, string? examCode = null, CancellationToken ct = default)
        => GetAsync<List<StudentScreenDto>>($"/api/rooms/{Uri.EscapeDataString(roomCode)}/screens{Which(examCode)}", ct);

    public Task<StudentScreenDto> CloseStudentScreenAsync(string roomCode, string account, string? examCode = null, CancellationToken ct = default)
        => PostAsync<StudentScreenDto>($"/api/rooms/{Uri.EscapeDataString(roomCode)}/students/{Uri.EscapeDataString(account)}/close-screen{Which(examCode)}", content: null, ct);

    public Task<StudentScreenDto> ReopenStudentScreenAsync(string roomCode, string account, string? examCode = null, CancellationToken ct = default)
        => PostAsync<StudentScreenDto>($"/api/rooms/{Uri.EscapeDataString(roomCode)}/students/{Uri.EscapeDataString(account)}/reopen-screen{Which(examCode)}", content: null, ct);

    /// <summary>
    /// Fetches a content-addressed exercise asset by its SHA-256, as raw bytes.
    /// </summary>
    public async Task<byte[]> GetAssetAsync(string sha256, CancellationToken ct = default)
    {
        using var response = await SendAsync(HttpMethod.Get, $"/api/assets/{sha256}", null, ct);
        return await response.Content.ReadAsByteArrayAsync(ct);
    }

    public Task<TeacherPaperDto> GetStudentPaperAsync(string roomCode, string account, string? examCode = null, string? examType = null, CancellationToken ct = default)
        => GetAsync<TeacherPaperDto>($"/api/rooms/{Uri.EscapeDataString(roomCode)}/students/{Uri.EscapeDataString(account)}/paper{Query(("examCode", examCode), ("examType", examType))}", ct);

    /// <summary>One query string, with only the values that are set.</summary>
    static string Query(params (string Key, string? Value)[] pairs)
    {
        // Blank values are dropped, e.g. ("examCode", "A 1") and ("examType", null) give
        // "?examCode=A%201".
        var parts = pairs.Where(p => !string.IsNullOrWhiteSpace(p.Value)).Select(p => p.Key + "=" + Uri.EscapeDataString(p.Value!)).ToList();
        return parts.Count == 0 ? "" : "?" + string.Join("&", parts);
    }

    /// <summary>The instruction text for a room's sitting.</summary>
    public Task<InstructionDto> GetInstructionAsync(string roomCode, string? examCode = null, CancellationToken ct = default)
        => GetAsync<InstructionDto>($"/api/rooms/{Uri.EscapeDataString(roomCode)}/instruction{Which(examCode)}", ct);

    /// <summary>The exam parts for the signed-in student.</summary>
    public Task<MyPartsDto> GetMyPartsAsync(CancellationToken ct = default)
        => GetAsync<MyPartsDto>("/api/speaking/my-parts", ct);

    /// <summary>Reopens a student's scored sitting for a re-mark.</summary>
    public Task ReopenScoreAsync(string roomCode, string account, string? examCode = null, string? examType = null, CancellationToken ct = default)
    {
        var q = Which(examCode);
        // Joined with "?" or "&" depending on whether Which already started a query string.
        if (!string.IsNullOrWhiteSpace(examType)) q += (q.Length == 0 ? "?" : "&") + "examType=" + Uri.EscapeDataString(examType);
        return SendNoContentAsync(HttpMethod.Post, $"/api/rooms/{Uri.EscapeDataString(roomCode)}/students/{Uri.EscapeDataString(account)}/reopen-score{q}", ct);
    }

    public Task<GradedStudentDto> SaveScoreAsync(string roomCode, string account, IReadOnlyDictionary<string, decimal> marks, bool final, string? evaluation = null, string? examCode = null, string? examType = null, CancellationToken ct = default)
        => PutAsync<GradedStudentDto>($"/api/rooms/{Uri.EscapeDataString(roomCode)}/students/{Uri.EscapeDataString(account)}/score{Which(examCode)}", new SaveScoreRequest(marks, final, evaluation, examType), ct);

    /// <summary>
    /// Downloads the screens' content pack and returns both the binary archive and the
    /// signature sent with it in a response header (empty when there is none).
    /// </summary>
    public async Task<(byte[] Binary, string Signature)> GetScreenPackAsync(CancellationToken ct = default)
    {
        using var response = await SendAsync(HttpMethod.Get, "/api/client/screens", null, ct);
        var binary = await response.Content.ReadAsByteArrayAsync(ct);
        // Only the first header value is used; a missing header gives an empty signature.
        var signature = response.Headers.TryGetValues("X-Screen-Pack-Signature", out var values)
            ? values.FirstOrDefault() ?? ""
            : "";
        return (binary, signature);
    }

    // --- transport (tokens, refresh-and-retry, errors) ---

    private async Task<T> GetAsync<T>(string path, CancellationToken ct)
    {
        using var response = await SendAsync(HttpMethod.Get, path, null, ct);
        return await response.Content.ReadFromJsonAsync<T>(JsonOptions, ct)
               ?? throw new ApiException(HttpStatusCode.InternalServerError, "The server returned an empty response.");
    }

    private async Task<T> PostAsync<T>(string path, HttpContent? content, CancellationToken ct)
    {
        using var response = await SendAsync(HttpMethod.Post, path, content, ct);
        return await response.Content.ReadFromJsonAsync<T>(JsonOptions, ct)
               ?? throw new ApiException(HttpStatusCode.InternalServerError, "The server returned an empty response.");
    }

    // For bodyless POST/PUT endpoints that reply with 204; reuses the existing error-surfacing wrapper, no new plumbing.
    private async Task SendNoContentAsync(HttpMethod method, string path, CancellationToken ct)
    {
        // The body is never read; the using only disposes the response.
        using (await SendAsync(method, path, null, ct)) { }
    }

    private async Task<T> PutAsync<T>(string path, object body, CancellationToken ct)
    {
        // The runtime type is serialised, so properties of the actual request record are sent, not
        // those of object.
        using var response = await SendAsync(HttpMethod.Put, path, JsonContent.Create(body, body.GetType(), options: JsonOptions), ct);
        return await response.Content.ReadFromJsonAsync<T>(JsonOptions, ct)
               ?? throw new ApiException(HttpStatusCode.InternalServerError, "The server returned an empty response.");
    }

    private async Task<HttpResponseMessage> SendAsync(HttpMethod method, string path, HttpContent? content, CancellationToken ct, bool allowRetry = true)
    {
        // A bearer header is added only when signed in; sign-in itself goes through _http
        // directly.
        var request = new HttpRequestMessage(method, Url(path)) { Content = content };
        if (_accessToken is not null)
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _accessToken);

        var response = await _http.SendAsync(request, ct);

        // At most one refresh per call: the retry passes allowRetry false, so a second 401 is
        // reported as an error. No refresh token means the 401 is reported as is.
        if (response.StatusCode == HttpStatusCode.Unauthorized && allowRetry && _refreshToken is not null)
        {
            // The single transparent-retry path, also covering access-token expiry mid-session with no visible retry.
            response.Dispose();
            try
            {
                await RefreshAsync(ct);
            }
            catch (ApiException ex) when (RefreshRefusedForGood(ex.Status))
            {
                // The refresh token is genuinely gone or invalid: the session is over.
                SessionLost?.Invoke();
                // Reached for a definitive refusal such as 400, 401 or 403; 408, 429 and any 5xx
                // fall to the next handler. SessionLost fires before the exception reaches the
                // caller, and the server's error code is kept.
                throw new ApiException(HttpStatusCode.Unauthorized, "Your session has expired, please sign in again.", ex.Code);
            }
            // Anything else (a timeout, a rate-limit, a server error) leaves the session intact. Report
            // it as what it is, a network problem, rather than as the end of the session.
            catch (Exception ex) when (!ct.IsCancellationRequested)
            {
                // Every other failure but the caller's own cancel becomes an HttpRequestException
                // around its cause, and the tokens are left as they were.
                throw new HttpRequestException("Could not refresh the session with the server right now. Will retry.", ex);
            }

            var retryContent = content;
            if (content is not null)
            {
                // Clone the body bytes so the retried request has fresh, usable content.
                retryContent = new ByteArrayContent(await content.ReadAsByteArrayAsync(ct));
                // Headers are copied so the retried body keeps its Content-Type, e.g.
                // application/json.
                foreach (var header in content.Headers)
                    retryContent.Headers.TryAddWithoutValidation(header.Key, header.Value);
            }
            return await SendAsync(method, path, retryContent, ct, allowRetry: false);
        }

        // A failure response is disposed here; the caller only ever receives successful responses
        // to dispose.
        if (!response.IsSuccessStatusCode)
        {
            var ex = await ReadErrorAsync(response, ct);
            response.Dispose();
            throw ex;
        }

        return response;
    }

    /// <summary>
    /// True when a refused refresh is a definitive answer that the refresh token is dead, which is
    /// the only case in which ending the whole session is right. Timeouts, rate-limits and server
    /// errors are handled as a wobble instead of a sign-out.
    /// </summary>
    internal static bool RefreshRefusedForGood(HttpStatusCode status) =>
        status is not (HttpStatusCode.RequestTimeout or HttpStatusCode.TooManyRequests)
               && (int)status < 500;

    private static async Task<ApiException> ReadErrorAsync(HttpResponseMessage response, CancellationToken ct)
    {
        // Kept when the body is not JSON or has no "error" string, e.g. "Error 404".
        var message = $"Error {(int)response.StatusCode}";
        string? code = null;
        try
        {
            // A non-string "error" or "code" throws inside this try, leaving whatever was already
            // read.
            using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct));
            if (doc.RootElement.TryGetProperty("error", out var err))
                message = err.GetString() ?? message;
            if (doc.RootElement.TryGetProperty("code", out var c))
                code = c.GetString();
        }
        catch { /* not a JSON error body */ }
        return new ApiException(response.StatusCode, message, code);
    }
}
