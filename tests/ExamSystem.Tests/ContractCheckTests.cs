using System.Reflection;
using System.Reflection.Metadata;
using System.Reflection.Metadata.Ecma335;
using System.Reflection.PortableExecutable;
using ExamSystem.Client.Screens;
using ExamSystem.Client.Services;

namespace ExamSystem.Tests;

public class ContractCheckTests
{
    private static readonly Assembly Shell = typeof(ScoreBook).Assembly;

    /// <summary>A library whose only content is references to members of one type of the app.</summary>
    private static byte[] PackUsing(string ns, string type, params string[] members)
    {
        var md = new MetadataBuilder();
        md.AddModule(0, md.GetOrAddString("Pack.dll"), md.GetOrAddGuid(Guid.NewGuid()), default, default);
        md.AddAssembly(md.GetOrAddString("Pack"), new Version(1, 0), default, default, 0, AssemblyHashAlgorithm.Sha1);
        var shell = md.AddAssemblyReference(md.GetOrAddString(Shell.GetName().Name!), new Version(1, 0), default, default, 0, default);
        var typeRef = md.AddTypeReference(shell, md.GetOrAddString(ns), md.GetOrAddString(type));
        var signature = new BlobBuilder();
        new BlobEncoder(signature).MethodSignature().Parameters(0, r => r.Void(), _ => { });
        foreach (var member in members)
            md.AddMemberReference(typeRef, md.GetOrAddString(member), md.GetOrAddBlob(signature));
        md.AddTypeDefinition(default, default, md.GetOrAddString("<Module>"), default,
            MetadataTokens.FieldDefinitionHandle(1), MetadataTokens.MethodDefinitionHandle(1));

        var image = new BlobBuilder();
        new ManagedPEBuilder(PEHeaderBuilder.CreateLibraryHeader(), new MetadataRootBuilder(md), new BlobBuilder()).Serialize(image);
        return image.ToArray();
    }

    [Fact]
    public void Names_the_first_member_the_app_does_not_carry()
    {
        Assert.Null(ContractCheck.MissingMember(PackUsing("ExamSystem.Client.Services", "ScoreBook", "Save")));
        Assert.Equal("ScoreBook.SaveAll", ContractCheck.MissingMember(PackUsing("ExamSystem.Client.Services", "ScoreBook", "SaveAll")));
        // Save has overloads; the check goes on past it to the member that is missing.
        Assert.Equal("ScoreBook.SaveAll", ContractCheck.MissingMember(PackUsing("ExamSystem.Client.Services", "ScoreBook", "Save", "SaveAll")));
        Assert.Equal("Gone.Save", ContractCheck.MissingMember(PackUsing("ExamSystem.Client.Services", "Gone", "Save"), Shell));
        Assert.Null(ContractCheck.MissingMember(PackUsing("ExamSystem.Client.Services", "Gone", "Save"), Shell, new HashSet<string> { "Gone.Save" }));
    }

    [Fact]
    public void Passes_what_it_cannot_read_or_what_points_elsewhere()
    {
        Assert.Null(ContractCheck.MissingMember([1, 2, 3]));
        Assert.Null(ContractCheck.MissingMember(PackUsing("ExamSystem.Client.Services", "ScoreBook", "SaveAll"), typeof(ContractCheckTests).Assembly));
    }
}
