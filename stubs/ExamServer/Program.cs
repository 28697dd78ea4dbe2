// Stands in for the exam server, which is not part of this project: every /api route that the
// client's ApiClient calls, over the in-memory ExamState. At start it writes the server-info file
// that names it and carries the public key its screen packs are signed with.
using System.Text.Json;
using ExamServer;
using ExamSystem.Contracts;

StubServer.Build(args).Run();

namespace ExamServer
{
    public static class StubServer
    {
        /// <summary>
        /// Settings (command line or environment): --urls (default http://127.0.0.1:5080), Seed,
        /// InfoFolder (default: the working folder), InfoPassphrase, Lockdown (default true),
        /// AccessTokenSeconds (default 900), ScreenPack (the path of the pack to serve), SigningKey (the
        /// screen-pack signing key's file, made at the first start; default beside the executable).
        /// </summary>
        public static WebApplication Build(string[] args)
        {
            var builder = WebApplication.CreateBuilder(args);
            var config = builder.Configuration;
            if (string.IsNullOrEmpty(config["urls"]))
                builder.WebHost.UseUrls("http://127.0.0.1:5080");

            var seedPath = config["Seed"] ?? Path.Combine(AppContext.BaseDirectory, "seed.json");
            var seed = JsonSerializer.Deserialize<Seed>(File.ReadAllText(seedPath), JsonSerializerOptions.Web)!;
            var state = new ExamState(seed) { AccessLifetime = TimeSpan.FromSeconds(config.GetValue("AccessTokenSeconds", 900)) };
            var lockdown = config.GetValue("Lockdown", true);
            // Kept across restarts, as a real server's is: clients pin it on the first pack that loads.
            var keyPath = config["SigningKey"] ?? Path.Combine(AppContext.BaseDirectory, "screen-pack-signing.key");
            if (!File.Exists(keyPath))
                File.WriteAllBytes(keyPath, ScreenPackSigner.CreatePrivateKey());
            var signingKey = File.ReadAllBytes(keyPath);

            var app = builder.Build();
            app.Lifetime.ApplicationStarted.Register(() => WriteServerInfo(app, seed.ServerName, signingKey));

            app.Use(async (context, next) =>
            {
                try { await next(context); }
                catch (Refusal refusal)
                {
                    context.Response.StatusCode = refusal.Status;
                    await context.Response.WriteAsJsonAsync(new { error = refusal.Message, code = refusal.Code });
                }
            });

            string? Bearer(HttpContext context)
            {
                var header = context.Request.Headers.Authorization.ToString();
                return header.StartsWith("Bearer ") ? header["Bearer ".Length..] : null;
            }
            SeedUser Caller(HttpContext context) => state.Caller(Bearer(context));

            var api = app.MapGroup("/api");
            api.MapGet("/server-info", () => new ServerInfoDto(seed.ServerName, app.Urls.First(), "local",
                DateTimeOffset.UtcNow, "stand-in"));

            api.MapPost("/auth/login", (LoginRequest request) => state.Login(request, lockdown));
            api.MapPost("/auth/refresh", (RefreshRequest request) => state.Refresh(request.RefreshToken, lockdown));
            api.MapPost("/auth/logout", (HttpContext context) =>
            {
                state.Logout(Bearer(context) ?? "");
                return Results.NoContent();
            });

            // Marking.
            var rooms = api.MapGroup("/rooms");
            // Two live exams can share a room number: another exam's code finds no room here.
            rooms.AddEndpointFilter((context, next) =>
                context.HttpContext.Request.Query["examCode"].ToString() is { Length: > 0 } exam
                && !string.Equals(exam.Trim(), seed.ExamCode, StringComparison.OrdinalIgnoreCase)
                    ? throw new Refusal(404, $"There is no room for exam “{exam}”.")
                    : next(context));
            rooms.MapGet("", (HttpContext c) => state.Rooms(Caller(c)));
            rooms.MapGet("/{code}", (HttpContext c, string code) => state.Room(Caller(c), code));
            rooms.MapGet("/{code}/scores", (HttpContext c, string code) => state.Scores(Caller(c), code));
            rooms.MapPut("/{code}/absent", (HttpContext c, string code, SaveAbsentRequest r) =>
                state.ChangeStudents(Caller(c), code, r.Absent, (s, absent) => s with { Absent = absent }));
            rooms.MapPut("/{code}/sign-in", (HttpContext c, string code, SaveSignInRequest r) =>
                state.ChangeStudents(Caller(c), code, r.Allowed, (s, allowed) => r.ExamType == "panel"
                    ? s with { PanelAllowed = allowed }
                    : s with { IndividualAllowed = allowed }));
            rooms.MapPost("/{code}/change-paper", (HttpContext c, string code, ChangePaperRequest r) =>
                state.ChangePaper(Caller(c), code, r));
            rooms.MapPut("/{code}/groups", (HttpContext c, string code, SaveGroupsRequest r) =>
                state.ChangeStudents(Caller(c), code, r.Groups, (s, group) => s with { Group = group }));
            rooms.MapGet("/{code}/students/{account}/paper", (HttpContext c, string code, string account, string? examType) =>
                state.StudentPaper(Caller(c), code, account, examType));
            rooms.MapGet("/{code}/instruction", (HttpContext c, string code) => state.Instruction(Caller(c), code));
            rooms.MapPut("/{code}/students/{account}/score", (HttpContext c, string code, string account, SaveScoreRequest r) =>
                state.SaveScore(Caller(c), code, account, r));
            rooms.MapPost("/{code}/students/{account}/reopen-score", (HttpContext c, string code, string account, string? examType) =>
            {
                state.ReopenScore(Caller(c), code, account, examType);
                return Results.NoContent();
            });

            // The invigilator's view of the students' screens.
            rooms.MapGet("/{code}/screens", (HttpContext c, string code) => state.Screens(Caller(c), code));
            rooms.MapPost("/{code}/students/{account}/close-screen", (HttpContext c, string code, string account) =>
                state.SetCloseRequest(Caller(c), code, account, close: true));
            rooms.MapPost("/{code}/students/{account}/reopen-screen", (HttpContext c, string code, string account) =>
                state.SetCloseRequest(Caller(c), code, account, close: false));

            api.MapGet("/assets/{sha256}", (HttpContext c, string sha256) =>
            {
                Caller(c);
                return string.Equals(sha256, state.ToneSha256, StringComparison.OrdinalIgnoreCase)
                    ? Results.File(state.Tone, "audio/wav")
                    : throw new Refusal(404, "No such asset.");
            });

            // The student's own screen.
            var speaking = api.MapGroup("/speaking");
            speaking.MapGet("/my-paper", (HttpContext c) => state.MyPaper(Caller(c)));
            speaking.MapGet("/my-parts", (HttpContext c) => state.MyParts(Caller(c)));
            speaking.MapPost("/exam-type", (HttpContext c, ExamTypeChoiceDto r) => state.ChooseExamType(Caller(c), r.ExamType));
            speaking.MapPost("/finish", (HttpContext c) => state.Finish(Caller(c)));
            speaking.MapGet("/screen", (HttpContext c) => state.ScreenState(Caller(c)));
            speaking.MapPost("/screen-closed", (HttpContext c) =>
            {
                state.ScreenClosed(Caller(c));
                return Results.NoContent();
            });

            // The screen pack, read afresh from the ScreenPack setting's path and signed with the kept key.
            api.MapGet("/client/screens", (HttpContext c) =>
            {
                Caller(c);
                if (config["ScreenPack"] is not { } path)
                    throw new Refusal(404, "This server does not serve the exam screen.", "no_screens");
                var pack = File.ReadAllBytes(path);
                c.Response.Headers["X-Screen-Pack-Signature"] = ScreenPackSigner.Sign(signingKey, pack);
                return Results.File(pack, "application/octet-stream", ScreenPackManifest.DefaultFileName);
            });

            return app;
        }

        /// <summary>The server-info file, naming this server at the address it really listens on.</summary>
        private static void WriteServerInfo(WebApplication app, string name, byte[] signingKey)
        {
            var address = new Uri(app.Urls.First());
            var info = new ServerInfoFile([new ServerEndpointInfo(name, address.Host, address.Port, null)], "local",
                DateTimeOffset.UtcNow, "stand-in exam server",
                Convert.ToBase64String(ScreenPackSigner.PublicKeyOf(signingKey)));
            var path = Path.Combine(app.Configuration["InfoFolder"] ?? Directory.GetCurrentDirectory(), ServerInfoFile.DefaultFileName);
            ServerInfoCrypto.Write(path, info, app.Configuration["InfoPassphrase"]);
            app.Logger.LogInformation("Server-info file written to {Path} for {Address}", path, address);
        }
    }

    /// <summary>The one audio asset: a sine tone as 16-bit mono PCM WAV.</summary>
    public static class Wave
    {
        public static byte[] Tone(int seconds, int rate = 48000, double hertz = 440)
        {
            var samples = seconds * rate;
            using var stream = new MemoryStream();
            using var w = new BinaryWriter(stream);
            w.Write("RIFF"u8); w.Write(36 + samples * 2); w.Write("WAVE"u8);
            w.Write("fmt "u8); w.Write(16); w.Write((short)1); w.Write((short)1);
            w.Write(rate); w.Write(rate * 2); w.Write((short)2); w.Write((short)16);
            w.Write("data"u8); w.Write(samples * 2);
            for (var i = 0; i < samples; i++)
                w.Write((short)(Math.Sin(2 * Math.PI * hertz * i / rate) * short.MaxValue * 0.3));
            w.Flush();
            return stream.ToArray();
        }
    }
}
