/*
 * Checks ScoreBook, a per-reviewer store of marks on disk, with each test using its own temporary
 * folder. Saved entries land at a path built from exam, room, reviewer, mode, group and account,
 * unsent ones carry a .pending marker, and a new ScoreBook over the same folder reloads them. With
 * a SealKey the files are sealed through ScoreSeal, and a book can read them only once it has that
 * key. MarkSynced, Restore and the pending queries are checked both in memory and through a reload
 * from disk.
 */
using ExamSystem.Client.Services;
using ExamSystem.Contracts;

namespace ExamSystem.Tests;

public class ScoreBookTests
{
    /// <summary>
    /// As an instance field initializer it runs once per test, since xUnit creates a new instance
    /// for each one, so no test sees another's files.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("book").FullName;
    private static readonly Dictionary<string, decimal> Marks = new() { ["fluency"] = 4.5m, ["grammar"] = 3m };

    [Fact]
    public void Saved_marks_reload_in_a_new_book_as_pending()
    {
        var book = new ScoreBook(_folder, "t1");
        // The evaluation is passed with surrounding spaces, and the reload below shows it stored
        // trimmed as "good".
        book.Save("E1", "R1", ScoreBook.Panel, "G1", "s1", Marks, final: true, "P1", "  good  ");

        var path = book.FilePathFor("E1", "R1", ScoreBook.Panel, "G1", "s1");
        // In panel mode the file sits under GROUP and the group id, with the account as the file
        // name.
        Assert.Equal(Path.Combine(_folder, "E1", "marks", "R1", "t1", "GROUP", "G1", "s1.json"), path);
        // An unsynced save leaves a sibling file named with .pending appended.
        Assert.True(File.Exists(path + ".pending"));

        // A lowercase exam and room and an uppercase account still find the entry saved as E1, R1
        // and s1.
        var again = new ScoreBook(_folder, "t1").Get("e1", "r1", "S1", ScoreBook.Panel)!;
        Assert.Equal(Marks, again.Marks);
        Assert.Equal(("P1", "good", "G1", ScoreBook.Panel), (again.PaperCode, again.Evaluation, again.Group, again.Mode));
        Assert.True(again.Final);
        Assert.NotNull(again.FinalizedAt);
        Assert.False(again.Synced);
        // Another reviewer's branch is not this one's.
        Assert.Equal(0, new ScoreBook(_folder, "t2").PendingCount);
    }

    [Fact]
    public void Sealed_files_are_not_plain_text_and_stay_shut_without_the_key()
    {
        var book = new ScoreBook(_folder, "t1") { SealKey = ScoreSeal.CreateKey() };
        book.Save("E1", "R1", ScoreBook.Individual, null, "s1", Marks, final: false);

        // Individual mode takes no group, so null is passed for it.
        var path = book.FilePathFor("E1", "R1", ScoreBook.Individual, null!, "s1");
        Assert.EndsWith(ScoreSeal.FileExtension, path);
        var opened = ScoreSeal.Open(File.ReadAllBytes(path), book.SealKey!);
        // Opening the file with the key gives back JSON that records the reviewer as gradedBy.
        Assert.Contains("\"gradedBy\": \"t1\"", opened.Json);
        Assert.DoesNotContain("fluency", File.ReadAllText(path));

        // A book without the SealKey finds nothing it can read and returns null.
        Assert.Null(new ScoreBook(_folder, "t1").Get("E1", "R1", "s1", ScoreBook.Individual));
    }

    [Fact]
    public void MarkSynced_clears_pending_on_disk_too()
    {
        var book = new ScoreBook(_folder, "t1");
        book.Save("E1", "R1", ScoreBook.Individual, null, "s1", Marks, final: false);
        book.Save("E1", "R1", ScoreBook.Individual, null, "s2", Marks, final: false);
        Assert.Equal(2, book.PendingCount);

        // Only s1 leaves the pending list, and s2 stays in it.
        book.MarkSynced("E1", "R1", "s1", ScoreBook.Individual);

        Assert.Equal(["s2"], book.Pending().Select(s => s.Account));
        Assert.Null(book.Unsent("E1", "R1", "s1", ScoreBook.Individual));
        // A fresh book reads s1 as synced, so the change reached the disk and not only memory.
        Assert.True(new ScoreBook(_folder, "t1").Get("E1", "R1", "s1", ScoreBook.Individual)!.Synced);
    }

    [Fact]
    public void Restore_puts_back_the_previous_entry_or_removes_a_new_one()
    {
        var book = new ScoreBook(_folder, "t1");
        book.Save("E1", "R1", ScoreBook.Individual, null, "s1", Marks, final: false);
        book.MarkSynced("E1", "R1", "s1", ScoreBook.Individual);
        var previous = book.Get("E1", "R1", "s1", ScoreBook.Individual);

        book.Save("E1", "R1", ScoreBook.Individual, null, "s1", new Dictionary<string, decimal> { ["fluency"] = 1m }, final: false);
        // Restoring the earlier entry brings back its marks and its synced state, undoing the
        // later unsynced save.
        book.Restore("E1", "R1", ScoreBook.Individual, null, "s1", previous);
        var reloaded = new ScoreBook(_folder, "t1").Get("E1", "R1", "s1", ScoreBook.Individual)!;
        Assert.Equal(Marks, reloaded.Marks);
        Assert.True(reloaded.Synced);

        book.Save("E1", "R1", ScoreBook.Individual, null, "s9", Marks, final: false);
        // Restoring null for an account with no earlier entry removes the file and its pending
        // state.
        book.Restore("E1", "R1", ScoreBook.Individual, null, "s9", null);
        Assert.Null(book.Get("E1", "R1", "s9", ScoreBook.Individual));
        Assert.False(File.Exists(book.FilePathFor("E1", "R1", ScoreBook.Individual, null!, "s9")));
        Assert.Equal(0, book.PendingCount);
    }

    [Fact]
    public void Sealed_marks_from_an_earlier_run_load_once_the_book_has_its_key()
    {
        var key = ScoreSeal.CreateKey();
        new ScoreBook(_folder, "t1") { SealKey = key }.Save("E1", "R1", ScoreBook.Individual, null, "s1", Marks, final: false);

        var nextRun = new ScoreBook(_folder, "t1");
        // Without the key the new book cannot read the sealed file, so it counts nothing as
        // pending.
        Assert.Equal(0, nextRun.PendingCount);
        nextRun.SealKey = key;

        Assert.Equal(Marks, nextRun.Get("E1", "R1", "s1", ScoreBook.Individual)!.Marks);
        // Once the key is set, the same file loads and the pending count includes it.
        Assert.Equal(1, nextRun.PendingCount);
    }
}
