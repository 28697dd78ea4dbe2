using System.Text.Json;
using ExamSystem.Contracts;

namespace ExamSystem.Client.Services;

/// <summary>
/// Review-time score book. Every mark a reviewer types is kept on disk under that
/// reviewer's own branch, so it outlives the app. Nothing here touches the server.
/// </summary>
public sealed class ScoreBook
{
    public const string Panel = "panel";
    public const string Individual = "individual";

    private const string GroupFolder = "GROUP";
    private const string IndividualFolder = "INDIVIDUAL";
    private const string MarksFolder = "marks";
    private const string PendingSuffix = ".pending";
    private const string SealExtension = ScoreSeal.FileExtension;
    private const int SealSize = 32;
    private const int IndividualCode = 0;
    private const int PanelCode = 1;

    /// <summary>
    /// Web defaults write camelCase names and read them back ignoring case, so "GradedBy" is stored
    /// as "gradedBy".
    /// </summary>
    private static readonly JsonSerializerOptions FileOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
    };

    // Layout: {root}/{exam}/marks/{room}/{owner}/{GROUP/{group}|INDIVIDUAL}/{candidate} — one
    // branch per exam, room and reviewer.

    private readonly Lock _lock = new();
    /// <summary>
    /// The keys are already upper-cased by Key. The ignore-case comparer does not change which keys
    /// match.
    /// </summary>
    private readonly Dictionary<string, LocalScore> _scores = new(StringComparer.OrdinalIgnoreCase);

    private readonly string _root;
    private readonly string _legacyRoot;    // {root}/marks — pre-per-exam files, read only
    private readonly string _owner;

    public ScoreBook(string appFolder, string owner)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(appFolder);

        _root = appFolder;
        _legacyRoot = Path.Combine(appFolder, MarksFolder);
        // A blank owner becomes "UNKNOWN", the same name Safe gives a blank folder part.
        _owner = string.IsNullOrWhiteSpace(owner) ? "UNKNOWN" : owner.Trim();

        Load();
    }

    /// <summary>The score book in the app's own folder, for the given reviewer.</summary>
    public static ScoreBook ForCurrentApp(string owner)
        => new(LocalStore.AppFolder, owner);

    public string RootFolder => _root;

    public string Owner => _owner;

    /// <summary>This reviewer's branch for one exam and room.</summary>
    public string BranchFor(string examCode, string roomCode)
        => Path.Combine(_root, Safe(examCode), MarksFolder, Safe(roomCode), Safe(_owner));

    /// <summary>The pre-per-exam layout, read only.</summary>
    private string LegacyBranchFor(string examCode, string roomCode)
        => Path.Combine(_legacyRoot, Safe(examCode), Safe(roomCode), Safe(_owner));

    public string FolderFor(string examCode, string roomCode, string mode, string group)
    {
        var branch = BranchFor(examCode, roomCode);
        return string.Equals(mode, Panel, StringComparison.OrdinalIgnoreCase)
            ? Path.Combine(branch, GroupFolder, Safe(group))
            : Path.Combine(branch, IndividualFolder);
    }

    public string FilePathFor(string examCode, string roomCode, string mode, string group, string account)
        => Path.Combine(FolderFor(examCode, roomCode, mode, group), Safe(account) + Extension);

    /// <summary>
    /// The key mark files are sealed with. While set (32 bytes) every mark file is
    /// written sealed under it; otherwise plain files are read and written.
    /// </summary>
    public byte[]? SealKey
    {
        get;
        // Sealed files from an earlier run open only under the key, so they are read again once it is set.
        set { field = value; lock (_lock) Load(); }
    }

    /// <summary>
    /// Only a key of exactly 32 bytes turns sealing on. A null key or any other length means plain
    /// ".json" files.
    /// </summary>
    private bool Sealing => SealKey is { Length: SealSize };

    /// <summary>
    /// The extension follows SealKey at the moment of the call. A write after the key changes goes
    /// to a file with the other extension.
    /// </summary>
    private string Extension => Sealing ? SealExtension : ".json";

    public int PendingCount
    {
        get
        {
            lock (_lock)
            {
                // Only this reviewer's unsynced entries count. A legacy entry's owner comes from
                // its own file.
                return _scores.Values.Count(IsMinePending);
            }
        }
    }

    /// <summary>A result this reviewer left unsent; other reviewers' work is never this one's to upload.</summary>
    private bool IsMinePending(LocalScore s)
        => !s.Synced && string.Equals(s.Owner, _owner, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Group is not part of the key, so one account keeps one entry per exam, room and mode.
    /// Example: ("e1","r2","a3","panel") gives "E1 R2 A3 PANEL".
    /// </summary>
    private static string Key(string examCode, string room, string account, string mode)
        => $"{examCode.ToUpperInvariant()} {room.ToUpperInvariant()} {account.ToUpperInvariant()} {mode.ToUpperInvariant()}";

    /// <summary>
    /// Every name used in a path goes through here. Characters invalid in file names become '_',
    /// and a blank or null value becomes "UNKNOWN". Example: " A/B " becomes "A_B".
    /// </summary>
    private static string Safe(string value)
    {
        var cleaned = new string((value ?? "")
            .Trim()
            .Select(ch => Path.GetInvalidFileNameChars().Contains(ch) ? '_' : ch)
            .ToArray());

        return cleaned.Length == 0 ? "UNKNOWN" : cleaned;
    }

    public LocalScore? Get(string examCode, string roomCode, string account, string mode)
    {
        lock (_lock)
        {
            return _scores.GetValueOrDefault(Key(examCode, roomCode, account, mode));
        }
    }

    public IReadOnlyList<LocalScore> Pending()
    {
        lock (_lock)
        {
            return _scores.Values.Where(IsMinePending).ToList();
        }
    }

    /// <summary>Stores the entry, keeping the paper code already on file.</summary>
    public LocalScore Save(
        string examCode,
        string roomCode,
        string mode,
        string? group,
        string account,
        IReadOnlyDictionary<string, decimal> marks,
        bool final)
        => Save(examCode, roomCode, mode, group, account, marks, final, null, null);

    /// <summary>
    /// Stores the entry. A blank <paramref name="paperCode"/> keeps the one already on
    /// file; an existing FinalizedAt is kept, and a final save without one stamps it now.
    /// </summary>
    public LocalScore Save(
        string examCode,
        string roomCode,
        string mode,
        string? group,
        string account,
        IReadOnlyDictionary<string, decimal> marks,
        bool final,
        string? paperCode,
        string? evaluation)
    {
        lock (_lock)
        {
            var existing = _scores.GetValueOrDefault(Key(examCode, roomCode, account, mode));
            // An existing FinalizedAt is carried forward even by a non-final save. Only a final
            // save with none on file stamps the current time.
            var finalizedAt = existing?.FinalizedAt;
            if (final)
            {
                finalizedAt ??= DateTimeOffset.UtcNow;
            }

            var entry = new LocalScore(
                examCode,
                roomCode,
                string.IsNullOrWhiteSpace(group) ? null : group,
                account,
                _owner,
                new Dictionary<string, decimal>(marks),
                final,
                DateTimeOffset.UtcNow,
                Synced: false,
                ExamType: mode,
                PaperCode: string.IsNullOrWhiteSpace(paperCode) ? existing?.PaperCode : paperCode,
                Evaluation: string.IsNullOrWhiteSpace(evaluation) ? null : evaluation.Trim(),
                FinalizedAt: finalizedAt);

            return Put(entry);
        }
    }

    /// <summary>
    /// Puts one candidate back exactly as it was before the edit that just failed — the
    /// file, the pending mark and the in-memory entry together, so the next retry does
    /// not upload a rejected draft.
    /// </summary>
    public void Restore(string examCode, string roomCode, string mode, string? group, string account, LocalScore? previous)
    {
        lock (_lock)
        {
            // Put rewrites the file and sets or removes the pending marker from previous.Synced.
            if (previous is not null)
            {
                Put(previous);
                return;
            }

            // No previous entry means the candidate had nothing on file before, so the entry, its
            // file and its marker all go.
            _scores.Remove(Key(examCode, roomCode, account, mode));
            Erase(FilePathFor(examCode, roomCode, mode, group, account));
        }
    }

    public void MarkSynced(string examCode, string roomCode, string account, string mode)
    {
        lock (_lock)
        {
            var entry = _scores.GetValueOrDefault(Key(examCode, roomCode, account, mode));
            // The early return avoids rewriting the file for a candidate already synced or never
            // saved.
            if (entry is null || entry.Synced)
            {
                return;
            }

            Put(entry with { Synced = true });
        }
    }

    /// <summary>The entry if there is one and it has not been synced yet.</summary>
    public LocalScore? Unsent(string examCode, string roomCode, string account, string mode)
    {
        var entry = Get(examCode, roomCode, account, mode);
        return entry is { Synced: false } ? entry : null;
    }

    /// <summary>report-context.json, beside this exam's mark folders.</summary>
    public string ReportContextPathFor(string examCode)
        => Path.Combine(_root, Safe(examCode), ReportContextDto.FileName);

    /// <summary>
    /// Records the scheme of marks and the weighted total used for one mode of an exam
    /// in the exam's report context.
    /// </summary>
    public void RecordExam(string examCode, string mode, decimal totalWeightedScore, IReadOnlyList<ScoringCriterionDto> criteria)
    {
        if (string.IsNullOrWhiteSpace(examCode) || string.IsNullOrWhiteSpace(mode))
        {
            return;
        }

        // The mode is trimmed and lower-cased, so "Panel" and " panel" replace the same entry.
        var choice = mode.Trim().ToLowerInvariant();
        var exam = new ReportExamDto(
            choice,
            totalWeightedScore,
            criteria.Select(c => new ReportCriterionDto(
                c.Key,
                c.Title,
                c.Description,
                c.SubDescription,
                c.MaxMark,
                c.WeightedScore,
                c.SubWeightedScore)).ToList());

        UpdateContext(examCode, context =>
        {
            // One entry per mode — recording it again replaces the earlier one.
            var kept = context.Exams.Where(e => !string.Equals(e.Mode, exam.Mode, StringComparison.OrdinalIgnoreCase)).ToList();
            kept.Add(exam);
            // Ordinal ordering by mode keeps the file's layout stable across rewrites.
            return context with { Exams = kept.OrderBy(e => e.Mode, StringComparer.Ordinal).ToList() };
        });
    }

    /// <summary>
    /// The candidates of a room, for the report. The given list replaces whatever the
    /// context held for that room; other rooms are kept.
    /// </summary>
    public void RecordStudents(string examCode, string roomCode, IEnumerable<(string Account, string? Name, bool Withdrawn)> students)
    {
        if (string.IsNullOrWhiteSpace(examCode) || string.IsNullOrWhiteSpace(roomCode))
        {
            return;
        }

        // Rows with a blank account are dropped, and a missing name is stored as "".
        var incoming = students
            .Where(s => !string.IsNullOrWhiteSpace(s.Account))
            .Select(s => new ReportStudentDto(roomCode, s.Account, s.Name ?? "", s.Withdrawn))
            .ToList();

        // An empty or all-blank list leaves the room's earlier candidates in place rather than
        // clearing them.
        if (incoming.Count == 0)
        {
            return;
        }

        UpdateContext(examCode, context =>
        {
            var others = context.Students
                .Where(s => !string.Equals(s.RoomCode, roomCode, StringComparison.OrdinalIgnoreCase))
                .ToList();
            return context with
            {
                Students = others.Concat(incoming)
                    .OrderBy(s => s.RoomCode, StringComparer.OrdinalIgnoreCase)
                    .ThenBy(s => s.Account, StringComparer.OrdinalIgnoreCase)
                    .ToList(),
            };
        });
    }

    /// <summary>Read-modify-write of this exam's report context, under the book's lock.</summary>
    private void UpdateContext(string examCode, Func<ReportContextDto, ReportContextDto> change)
    {
        lock (_lock)
        {
            try
            {
                var path = ReportContextPathFor(examCode);
                var current = File.Exists(path)
                    ? JsonSerializer.Deserialize<ReportContextDto>(File.ReadAllText(path), FileOptions)
                    : null;

                // A missing or "null" file starts a fresh context. A blank ExamCode read from disk
                // is filled in from the argument.
                current ??= new ReportContextDto(examCode, Array.Empty<ReportExamDto>(), Array.Empty<ReportStudentDto>());
                if (string.IsNullOrWhiteSpace(current.ExamCode))
                {
                    current = current with { ExamCode = examCode };
                }

                // A file may lack either list. They are replaced with empty arrays so change can
                // always enumerate both.
                var next = change(current with
                {
                    Exams = current.Exams ?? Array.Empty<ReportExamDto>(),
                    Students = current.Students ?? Array.Empty<ReportStudentDto>(),
                });

                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                var temp = path + ".tmp";
                File.WriteAllText(temp, JsonSerializer.Serialize(next, FileOptions));
                // Temp-then-move keeps a readable report context if the write is interrupted.
                File.Move(temp, path, overwrite: true);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or NotSupportedException)
            {
                // Never stop a reviewer marking over the report context.
            }
        }
    }

    private static ScoreFile ToFile(LocalScore s) => new()
    {
        RoomCode = s.RoomCode,
        Account = s.Account,
        ExamCode = s.ExamCode,
        PaperCode = s.PaperCode,
        Group = s.Group,
        ExamType = string.Equals(s.Mode, Panel, StringComparison.OrdinalIgnoreCase) ? PanelCode : IndividualCode,
        Mode = string.Equals(s.Mode, Panel, StringComparison.OrdinalIgnoreCase) ? PanelCode : IndividualCode,
        Marks = new Dictionary<string, decimal>(s.Marks),
        Evaluation = s.Evaluation,
        IsFinal = s.Final,
        GradedBy = s.Owner,
        UpdatedAt = s.SavedAt.ToUniversalTime(),
        FinalizedAt = s.FinalizedAt?.ToUniversalTime(),
        ReopenedAt = null,
        IsDraft = !s.Final,
        Total = Marks.RoundTotal(s.Marks.Values.Sum()),
    };

    private static LocalScore FromFile(ScoreFile f, bool synced) => new(
        f.ExamCode,
        f.RoomCode,
        string.IsNullOrWhiteSpace(f.Group) ? null : f.Group,
        f.Account,
        f.GradedBy ?? "",
        f.Marks,
        f.IsFinal,
        f.UpdatedAt,
        synced,
        ExamType: (f.ExamType ?? f.Mode) == PanelCode ? Panel : Individual,
        PaperCode: f.PaperCode,
        Evaluation: f.Evaluation,
        FinalizedAt: f.FinalizedAt);

    private static LocalScore FromLegacy(LegacyFile f) => new(
        f.ExamCode,
        f.RoomCode,
        string.IsNullOrWhiteSpace(f.Group) ? null : f.Group,
        f.Account,
        f.Owner,
        f.Marks,
        f.Final,
        f.SavedAt,
        f.Synced,
        ExamType: f.ExamType);

    private static void Erase(string path)
    {
        try
        {
            var pending = path + PendingSuffix;
            if (File.Exists(pending))
            {
                File.Delete(pending);
            }

            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Held by another process; the next edit rewrites it anyway.
        }
    }

    private LocalScore Put(LocalScore entry)
    {
        // Memory is updated even when Write swallows an IO error, so the in-memory entry can be
        // newer than the disk copy.
        _scores[Key(entry.ExamCode, entry.RoomCode, entry.Account, entry.Mode)] = entry;
        Write(entry);
        return entry;
    }

    private void Load()
    {
        // Old files first, so anything saved in the current layout wins over the copy
        // left in the pre-per-exam layout.
        LoadFrom(LegacyBranches());
        LoadFrom(Branches());
    }

    /// <summary>Every {exam}/marks/{room}/{owner} branch on this machine, across all exams.</summary>
    private IEnumerable<string> Branches()
    {
        if (!Directory.Exists(_root))
        {
            yield break;
        }

        foreach (var exam in Directory.EnumerateDirectories(_root))
        {
            var marks = Path.Combine(exam, MarksFolder);
            if (!Directory.Exists(marks))
            {
                continue;
            }

            foreach (var room in Directory.EnumerateDirectories(marks))
            {
                // Only this reviewer's branch in each room is loaded. Other reviewers' folders in
                // the same room are never read.
                var branch = Path.Combine(room, Safe(_owner));
                if (Directory.Exists(branch))
                {
                    yield return branch;
                }
            }
        }
    }

    /// <summary>The pre-per-exam layout {marks/{exam}/{room}/{owner}} — read only, migrating on the next save.</summary>
    private IEnumerable<string> LegacyBranches()
    {
        if (!Directory.Exists(_legacyRoot))
        {
            yield break;
        }

        foreach (var exam in Directory.EnumerateDirectories(_legacyRoot))
        {
            foreach (var room in Directory.EnumerateDirectories(exam))
            {
                var branch = Path.Combine(room, Safe(_owner));
                if (Directory.Exists(branch))
                {
                    yield return branch;
                }
            }
        }
    }

    private void LoadFrom(IEnumerable<string> branches)
    {
        foreach (var branch in branches)
        {
            // The search is recursive, so it reaches both GROUP/{group} and INDIVIDUAL below each
            // branch.
            foreach (var file in Directory.EnumerateFiles(branch, "*", SearchOption.AllDirectories).Where(IsScoreFile))
            {
                try
                {
                    var entry = Read(file);
                    // Entries without an account are skipped because they would collapse onto one
                    // key.
                    if (entry is null || string.IsNullOrWhiteSpace(entry.Account))
                    {
                        continue;
                    }

                    // When a key repeats, the later file wins. Load relies on this to prefer the
                    // current layout over the legacy copy.
                    _scores[Key(entry.ExamCode, entry.RoomCode, entry.Account, entry.Mode)] = entry;
                }
                catch (Exception ex) when (ex is IOException or JsonException or NotSupportedException)
                {
                    // One unreadable file must not hide the candidates beside it.
                }
            }
        }
    }

    /// <summary>Plain and sealed files share the folders.</summary>
    private static bool IsScoreFile(string path)
        => path.EndsWith(".json", StringComparison.OrdinalIgnoreCase)
        || path.EndsWith(SealExtension, StringComparison.OrdinalIgnoreCase);

    private LocalScore? Read(string path)
    {
        var json = ReadJson(path);
        if (json is null)
        {
            return null;
        }

        using var doc = JsonDocument.Parse(json);
        if (doc.RootElement.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        // The two formats share this directory tree, so the content decides which one
        // each file holds: "gradedBy" and "isFinal" exist only in the current format.
        if (Has(doc.RootElement, "gradedBy") || Has(doc.RootElement, "isFinal"))
        {
            var file = JsonSerializer.Deserialize<ScoreFile>(json, FileOptions);
            // The sync state lives in the ".pending" sidecar, not in the JSON. A mark file with no
            // sidecar beside it loads as synced.
            return file is null ? null : FromFile(file, synced: !File.Exists(path + PendingSuffix));
        }

        var legacy = JsonSerializer.Deserialize<LegacyFile>(json, FileOptions);
        return legacy is null ? null : FromLegacy(legacy);
    }

    /// <summary>The plain JSON inside a mark file — sealed or plain; null means a seal that does not open.</summary>
    private string? ReadJson(string path)
    {
        if (!path.EndsWith(SealExtension, StringComparison.OrdinalIgnoreCase))
        {
            return File.ReadAllText(path);
        }

        // Without a 32-byte key a sealed file yields null, so it is skipped rather than treated as
        // an error.
        if (!Sealing)
        {
            return null;
        }

        try
        {
            // A seal that does not open under this key also gives null. The file is skipped and
            // the candidates beside it still load.
            return ScoreSeal.Open(File.ReadAllBytes(path), SealKey!, null).Json;
        }
        catch (SealBrokenException)
        {
            return null;
        }
    }

    private static bool Has(JsonElement obj, string name)
        => obj.EnumerateObject().Any(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));

    private void Write(LocalScore entry)
    {
        try
        {
            var path = FilePathFor(entry.ExamCode, entry.RoomCode, entry.Mode, entry.Group, entry.Account);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);

            var json = JsonSerializer.Serialize(ToFile(entry), FileOptions);
            var temp = path + ".tmp";
            if (Sealing)
            {
                File.WriteAllBytes(temp, ScoreSeal.Seal(json, SealKey!));
            }
            else
            {
                File.WriteAllText(temp, json);
            }

            // Writing to ".tmp" and then moving means a crash leaves the previous file or the new
            // one whole. A leftover "x.json.tmp" does not end in ".json" or ".spkmark", so
            // IsScoreFile never loads it.
            File.Move(temp, path, overwrite: true);

            var pending = path + PendingSuffix;
            if (entry.Synced)
            {
                if (File.Exists(pending))
                {
                    File.Delete(pending);
                }
            }
            else
            {
                // The marker is written only after the move has succeeded. Its existence alone
                // means unsent; the empty content is never read.
                File.WriteAllText(pending, "");
            }

            // The legacy copy is deleted only after the new-layout file and its marker are
            // written. If the write throws, this is skipped and the legacy copy survives.
            DropLegacyCopy(entry);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Losing the local copy is preferable to failing the grading flow.
        }
    }

    /// <summary>Deletes the former-layout copy of an entry a newer save just superseded, so it is not loaded again.</summary>
    private void DropLegacyCopy(LocalScore entry)
    {
        var legacyPath = Path.Combine(
            LegacyBranchFor(entry.ExamCode, entry.RoomCode),
            !string.Equals(entry.Mode, Panel, StringComparison.OrdinalIgnoreCase)
                ? IndividualFolder
                : Path.Combine(GroupFolder, Safe(entry.Group)),
            Safe(entry.Account) + ".json");

        try
        {
            if (File.Exists(legacyPath))
            {
                File.Delete(legacyPath);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Already superseded by the new copy.
        }
    }

    private sealed class ScoreFile
    {
        public string RoomCode { get; set; } = "";
        public string Account { get; set; } = "";
        public string ExamCode { get; set; } = "";
        public string? PaperCode { get; set; }
        public string? Group { get; set; }
        public int? ExamType { get; set; }
        public int Mode { get; set; }
        public Dictionary<string, decimal> Marks { get; set; } = new();
        public string? Evaluation { get; set; }
        public bool IsFinal { get; set; }
        public string? GradedBy { get; set; }
        public DateTimeOffset UpdatedAt { get; set; }
        public DateTimeOffset? FinalizedAt { get; set; }
        public DateTimeOffset? ReopenedAt { get; set; }
        public bool IsDraft { get; set; }
        public decimal Total { get; set; }
    }

    /// <summary>The pre-per-exam mark file.</summary>
    private sealed class LegacyFile
    {
        public string ExamCode { get; set; } = "";
        public string RoomCode { get; set; } = "";
        public string? Group { get; set; }
        public string Account { get; set; } = "";
        public string Owner { get; set; } = "";
        public Dictionary<string, decimal> Marks { get; set; } = new();
        public bool Final { get; set; }
        public DateTimeOffset SavedAt { get; set; }
        public bool Synced { get; set; }
        public string? ExamType { get; set; }
    }
}
