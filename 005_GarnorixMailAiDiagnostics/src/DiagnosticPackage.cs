using System.IO.Compression;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Garnorix.MailAi.Diagnostics;

/// <summary>
/// The diagnostic package: a zip holding the snapshot as redacted JSON. It is only written to disk
/// and attached to a support ticket with the user's consent.
/// </summary>
public static class DiagnosticPackage
{
    private const string SnapshotEntry = "diagnostics.json";

    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    public static byte[] Build(DiagnosticSnapshot snapshot, TimeProvider clock)
    {
        string json = SecretRedactor.Redact(JsonSerializer.Serialize(snapshot, JsonOptions));

        using var buffer = new MemoryStream();
        using (var zip = new ZipArchive(buffer, ZipArchiveMode.Create, leaveOpen: true))
        {
            var entry = zip.CreateEntry(SnapshotEntry, CompressionLevel.Optimal);
            entry.LastWriteTime = clock.GetUtcNow();
            using var writer = new StreamWriter(entry.Open(), new UTF8Encoding(false));
            writer.Write(json);
        }

        return buffer.ToArray();
    }

    /// <summary>Findings ("entry: kind") for secrets or personal data left in any entry; empty when clean.</summary>
    public static IReadOnlyList<string> Scan(byte[] package)
    {
        var findings = new List<string>();
        using var zip = new ZipArchive(new MemoryStream(package), ZipArchiveMode.Read);
        foreach (var entry in zip.Entries)
        {
            using var reader = new StreamReader(entry.Open(), Encoding.UTF8);
            findings.AddRange(SecretRedactor.Find(reader.ReadToEnd()).Select(kind => $"{entry.FullName}: {kind}"));
        }

        return findings;
    }
}
