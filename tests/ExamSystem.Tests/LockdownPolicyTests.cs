using ExamSystem.Client.Services;

namespace ExamSystem.Tests;

public class LockdownPolicyTests
{
    /// <summary>A pack that keeps teachers' windows on top and says nothing for students.</summary>
    public sealed class PackWithPolicy
    {
        /// <summary>
        /// The whitespace-only answer for students must count as no policy, so Resolve falls back
        /// to the Student default (asserted below).
        /// </summary>
        public string LockdownPolicyJson(string role) => role == "Teacher" ? """{ "topmost": true }""" : " ";
    }

    public sealed class PackThatThrows
    {
        public string LockdownPolicyJson(string role) => throw new InvalidOperationException();
    }

    public sealed class PackWithWrongSignature
    {
        /// <summary>
        /// Same name but an int result: Resolve has to skip this rather than fail, and fall back to
        /// the role default.
        /// </summary>
        public int LockdownPolicyJson(string role) => 1;
    }

    [Fact]
    public void Resolve_takes_the_packs_policy_over_the_role_default()
    {
        var teacher = LockdownPolicy.Resolve(new PackWithPolicy(), "Teacher");
        Assert.True(teacher.Topmost);
        Assert.True(teacher.KillAllWithWindows);
        Assert.Equal(Lockdown.TeacherAllowedProcesses, teacher.Allowed);

        Assert.Same(LockdownPolicy.Student, LockdownPolicy.Resolve(new PackWithPolicy(), "Student"));
        // A pack that throws also falls back, and a role other than Student ("Admin") gets the
        // Teacher default.
        Assert.Same(LockdownPolicy.Teacher, LockdownPolicy.Resolve(new PackThatThrows(), "Admin"));
        Assert.Same(LockdownPolicy.Teacher, LockdownPolicy.Resolve(new PackWithWrongSignature(), "Teacher"));
        // With no pack and no role, the Student default applies.
        Assert.Same(LockdownPolicy.Student, LockdownPolicy.Resolve(null, null));
        Assert.False(LockdownPolicy.Teacher.Topmost);
    }

    [Fact]
    public void FromJson_keeps_the_fallback_for_absent_fields_and_cleans_lists()
    {
        // " zoom", "ZOOM" and "" reduce to one "zoom": entries are trimmed, compared ignoring case
        // and blanks dropped. An explicit empty blocklist replaces the fallback's list.
        var policy = LockdownPolicy.FromJson("""{ "allowed": [" zoom", "ZOOM", ""], "blocklist": [] }""", LockdownPolicy.Teacher)!;

        Assert.Equal(["zoom"], policy.Allowed);
        Assert.Empty(policy.Blocklist);
        Assert.Equal(LockdownPolicy.Teacher.Protected, policy.Protected);
        Assert.True(policy.KeepTaskbar);

        // Unparsable JSON and a literal null both give null, not the fallback.
        Assert.Null(LockdownPolicy.FromJson("{ not json", LockdownPolicy.Student));
        Assert.Null(LockdownPolicy.FromJson("null", LockdownPolicy.Student));
    }

    [Fact]
    public void ShouldKill_spares_self_then_allowed_and_protected_before_the_blocklist()
    {
        var policy = new LockdownPolicy
        {
            KillAllWithWindows = true, Allowed = ["cmd"], Protected = ["explorer"], Blocklist = ["cmd", "explorer", "obs64"],
        };

        // The app's own process is spared even though it is on the blocklist.
        Assert.False(policy.ShouldKill("obs64", true, 7, ownPid: 7));
        // Names are trimmed and compared ignoring case. Allowed wins over the blocklist.
        Assert.False(policy.ShouldKill(" CMD ", true, 1, 2));
        Assert.False(policy.ShouldKill("explorer", true, 1, 2));
        Assert.True(policy.ShouldKill("obs64", false, 1, 2));
        Assert.True(policy.ShouldKill("notepad", true, 1, 2));
        // Unlisted and windowless means spared.
        Assert.False(policy.ShouldKill("notepad", false, 1, 2));
        // The Student default does not kill every windowed process but does block taskmgr.
        Assert.False(LockdownPolicy.Student.ShouldKill("notepad", true, 1, 2));
        Assert.True(LockdownPolicy.Student.ShouldKill("taskmgr", false, 1, 2));
    }

    [Fact]
    public void Windows_left_and_mac_apps_closed_follow_the_lists()
    {
        Assert.True(LockdownPolicy.Teacher.LeavesWindow("explorer"));
        Assert.False(LockdownPolicy.Teacher.LeavesWindow("chrome"));
        Assert.False(LockdownPolicy.Teacher.ClosesMacApp("com.apple.TextEdit"));
        Assert.True(LockdownPolicy.Student.ClosesMacApp("com.apple.TextEdit"));
        Assert.False(LockdownPolicy.Student.ClosesMacApp(" "));
    }
}
