using System.IO.Compression;
using System.Text;
using Garnorix.MailAi.Diagnostics;
using Garnorix.MailAi.Domain.Diagnostics;

namespace Garnorix.MailAi.Tests.Diagnostics;

public sealed class DiagnosticPackageTests
{
    [Fact]
    public void BuiltPackage_HoldsTheSnapshot_AndScansClean()
    {
        var snapshot = new DiagnosticSnapshot
        {
            AppVersion = "1.2.3",
            OsDescription = "Windows 11",
            RuntimeVersion = ".NET 10",
            Mode = "sandbox",
            Accounts = [new AccountSummary { Provider = "imap", AuthType = "imap_password", EmailDomain = "firma.example" }],
            Checks = [CheckResult.Failed("ai-config", "VALIDATION_FAILED: api_key=sk-abcdefghijklmnop1234 in C:\\Users\\jan")],
            Events = [new DiagnosticEvent { Id = Guid.NewGuid(), Severity = DiagnosticSeverity.Warning, Component = "mail", Code = "SEND_FAILED", Message = "to anna@firma.example", CreatedAt = DateTimeOffset.UtcNow }],
        };

        byte[] package = DiagnosticPackage.Build(snapshot, TimeProvider.System);

        Assert.Empty(DiagnosticPackage.Scan(package));
        using var zip = new ZipArchive(new MemoryStream(package));
        using var reader = new StreamReader(zip.Entries.Single().Open());
        string json = reader.ReadToEnd();
        Assert.Contains("1.2.3", json);
        Assert.Contains("firma.example", json);
        Assert.DoesNotContain("anna@", json);
    }

    [Fact]
    public void Scan_ReportsWhatIsLeftInAnyEntry()
    {
        using var buffer = new MemoryStream();
        using (var zip = new ZipArchive(buffer, ZipArchiveMode.Create, leaveOpen: true))
        using (var writer = new StreamWriter(zip.CreateEntry("notes.txt").Open(), Encoding.UTF8))
            writer.Write("password: hunter2 sent by jan@firma.example from /home/jan");

        var findings = DiagnosticPackage.Scan(buffer.ToArray());

        Assert.Equal(["notes.txt: secret", "notes.txt: e-mail address", "notes.txt: user path"], findings);
    }
}
