using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Metadata;
using System.Reflection.PortableExecutable;
using ExamSystem.Client.Services;

namespace ExamSystem.Client.Screens;

/// <summary>
/// The files a pack needs, read out of the pack's own bytes.
///
/// A pack whose code is newer than the app does not check out as a bad
/// signature — it loads, and then reaches for a method or a resource the shell
/// does not carry. Letting that MissingMethodException escape aborts the exam
/// page, which is a poor way to be told you are out of date. Checking first lets
/// the page say what is missing and points at the fix, which is to sync the
/// whole folder.
///
/// The check is plain metadata reading: it walks the pack's member references,
/// resolves those that point into the shell assembly, and asks the shell what it
/// has. It does not run the pack's code. A pack with no readable metadata, or
/// with none at all, is passed through unexamined — reading it is a convenience,
/// not a security boundary.
/// </summary>
public static class ContractCheck
{
    /// <summary>Instance and static, public and non-public members.</summary>
    private const BindingFlags Anywhere = BindingFlags.Public | BindingFlags.NonPublic
                                        | BindingFlags.Instance | BindingFlags.Static;

    /// <summary>First member the pack uses that the shell does not carry, or null when it is clear to load.</summary>
    public static string? MissingMember(byte[] pack)
    {
        // Running is the assembly that defines IScreenPack, which is this app's own shell.
        return MissingMember(pack, Running);
    }

    /// <summary>As above, against an explicit shell — which is what a test does.</summary>
    public static string? MissingMember(byte[] pack, Assembly shell, ISet<string>? ignore = null)
    {
        ArgumentNullException.ThrowIfNull(shell);
        try
        {
            using var stream = new MemoryStream(pack, writable: false);
            using var reader = new PEReader(stream);
            if (!reader.HasMetadata) return null;

            var metadata = reader.GetMetadataReader();
            var target = shell.GetName().Name;

            foreach (var handle in metadata.MemberReferences)
            {
                var member    = metadata.GetMemberReference(handle);
                // Only members on plain type references are checked. Members reached through
                // generic instantiations or other parents are skipped and never reported.
                if (member.Parent.Kind != HandleKind.TypeReference) continue;

                var type = metadata.GetTypeReference((TypeReferenceHandle)member.Parent);
                // A nested type's scope is its enclosing type, not an assembly, so members of
                // nested shell types are skipped.
                if (type.ResolutionScope.Kind != HandleKind.AssemblyReference) continue;

                var assembly = metadata.GetAssemblyReference((AssemblyReferenceHandle)type.ResolutionScope);
                // The assembly is matched by simple name only. Version and public key are not
                // compared.
                if (metadata.GetString(assembly.Name) != target) continue;

                var ns   = metadata.GetString(type.Namespace);
                var name = metadata.GetString(type.Name);
                var memberName = metadata.GetString(member.Name);
                // The namespace is left out: type Foo with member Bar gives "Foo.Bar". Ignore
                // entries and the user-facing message both use this short form.
                var qualified = $"{name}.{memberName}";

                // Members the caller asked to skip.
                if (ignore is not null && ignore.Contains(qualified)) continue;

                // With an empty namespace the type name is used alone, because ".Foo" would not
                // resolve.
                var loaded = shell.GetType(ns.Length == 0 ? name : ns + "." + name, throwOnError: false);
                // A type the shell does not have counts as missing, just like a missing member.
                if (loaded is null) return qualified;
                if (!Has(loaded, memberName)) return qualified;
            }
            // Only the first miss is returned. Null means every checked reference resolved.
            return null;
        }
        catch (Exception)
        {
            // Not a PE, no metadata, a damaged stream — pass it on and let the
            // page say what loading it reports.
            return null;
        }
    }

    /// <summary>
    /// Only names are matched. Parameter and return types are never compared.
    /// </summary>
    private static bool Has(Type type, string member)
    {
        // Constructors are counted as present without any lookup.
        if (member is ".ctor" or ".cctor") return true;

        // GetMember, not GetMethod: an overloaded name would throw AmbiguousMatchException.
        if (type.GetMember(member, MemberTypes.Method, Anywhere).Length > 0) return true;
        if (type.GetProperty(member, Anywhere) is not null) return true;
        if (type.GetField(member, Anywhere) is not null) return true;
        if (type.GetEvent(member, Anywhere) is not null) return true;

        return type.GetMethods(Anywhere).Any(m => m.Name == member);
    }

    private static readonly Assembly Running = typeof(IScreenPack).Assembly;
}
