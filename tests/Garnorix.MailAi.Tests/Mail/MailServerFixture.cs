using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Garnorix.MailAi.Domain.Mail;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Security;
using MimeKit;

namespace Garnorix.MailAi.Tests.Mail;

/// <summary>OpenSMTPD allows one instance per machine, so every test that needs the servers shares them.</summary>
[CollectionDefinition(MailServerFixture.Collection)]
public sealed class MailServerCollection : ICollectionFixture<MailServerFixture>;

/// <summary>
/// Dovecot (IMAP over TLS, SMTP submission with STARTTLS) and OpenSMTPD (delivery into the same maildir)
/// on localhost, with the configurations in Servers/. The certificate comes from a throwaway CA that is
/// trusted for the user while the fixture lives, with a CRL it serves itself, so the app's own TLS
/// checks (revocation included) pass. The mailbox is seeded with <see cref="InboxSeeds"/> and
/// <see cref="ArchiveSeeds"/>.
/// </summary>
public sealed class MailServerFixture : IAsyncLifetime
{
    public const string Collection = "MailServer";
    public const string ArchiveFolder = "Archive";

    public string Host => "localhost";
    public int ImapPort { get; private set; }
    public ConnectionSecurity ImapSecurity => ConnectionSecurity.Tls;
    public int SmtpPort { get; private set; }
    public ConnectionSecurity SmtpSecurity => ConnectionSecurity.StartTls;
    public string User => "alice@example.test";
    public string Password => "secret";

    /// <summary>(subject, sender, Message-Id, parent Message-Id, days old, html, attachment), oldest first.</summary>
    public static readonly (string Subject, string From, string Id, string? Parent, int DaysOld, bool Html, bool Attachment)[] InboxSeeds =
    [
        ("Faktura FV/2026/10/001", "jan.kowalski@example.test", "inv-001@example.test", null, 5, false, true),
        ("Oferta na serwis", "anna.nowak@example.test", "offer-001@example.test", null, 4, false, false),
        ("Re: Oferta na serwis", "anna.nowak@example.test", "offer-002@example.test", "offer-001@example.test", 3, false, false),
        ("Awaria drukarki", "piotr.zielinski@example.test", "fault-001@example.test", null, 1, false, false),
    ];

    public static readonly (string Subject, string From, string Id, string? Parent, int DaysOld, bool Html, bool Attachment)[] ArchiveSeeds =
    [
        ("Protokół przekazania", "kontakt@example.test", "handover-001@example.test", null, 30, false, false),
        ("Newsletter październik", "news@example.test", "news-010@example.test", null, 20, true, false),
        ("Umowa serwisowa", "anna.nowak@example.test", "contract-001@example.test", null, 10, false, false),
    ];

    public static string BodyOf(string subject) => $"Treść wiadomości: {subject}.";

    private readonly List<Process> _servers = [];
    private DirectoryInfo _dir = null!;
    private X509Certificate2? _ca;
    private HttpListener? _crl;

    public async Task InitializeAsync()
    {
        try
        {
            await StartAsync();
        }
        catch
        {
            await DisposeAsync();
            throw;
        }
    }

    private async Task StartAsync()
    {
        _dir = Directory.CreateTempSubdirectory("garnorix-mail-");
        var d = _dir.FullName;
        // The mail processes run as nobody.
        File.SetUnixFileMode(d, (UnixFileMode)0b111_101_101);
        foreach (var sub in new[] { "run", "state", "mail" }) Directory.CreateDirectory(Path.Combine(d, sub));
        File.SetUnixFileMode(Path.Combine(d, "mail"), (UnixFileMode)0b111_111_111);
        File.WriteAllText(Path.Combine(d, "users"), $"{User}:{{PLAIN}}{Password}\n");

        ImapPort = FreePort();
        SmtpPort = FreePort();
        var relayPort = FreePort();
        MakeCertificates(d, FreePort());

        string Config(string name) => File.ReadAllText(Path.Combine(ServersDir(), name))
            .Replace("$D", d).Replace("$USER", User).Replace("$IMAP_PORT", $"{ImapPort}")
            .Replace("$SMTP_PORT", $"{SmtpPort}").Replace("$RELAY_PORT", $"{relayPort}");
        File.WriteAllText(Path.Combine(d, "dovecot.conf"), Config("dovecot.conf"));
        File.WriteAllText(Path.Combine(d, "smtpd.conf"), Config("smtpd.conf"));

        Start($"exec smtpd -d -f '{d}/smtpd.conf' > '{d}/smtpd.log' 2>&1");
        Start($"exec dovecot -F -c '{d}/dovecot.conf' > '{d}/dovecot.out' 2>&1");
        foreach (var port in new[] { relayPort, ImapPort, SmtpPort }) await WaitForPortAsync(port);

        using var client = await ConnectAsync();
        var archive = await client.GetFolder(client.PersonalNamespaces[0]).CreateAsync(ArchiveFolder, true);
        await SeedAsync(client.Inbox, InboxSeeds);
        await SeedAsync(archive, ArchiveSeeds);
        await client.DisconnectAsync(true);
    }

    /// <summary>The INBOX messages that match, read again (up to 15 s) until one does.</summary>
    public async Task<IReadOnlyList<MimeMessage>> ReadInboxAsync(Func<MimeMessage, bool> match)
    {
        for (var attempt = 0; ; attempt++)
        {
            using var client = await ConnectAsync();
            await client.Inbox.OpenAsync(FolderAccess.ReadOnly);
            var messages = new List<MimeMessage>();
            for (var i = 0; i < client.Inbox.Count; i++) messages.Add(await client.Inbox.GetMessageAsync(i));
            await client.DisconnectAsync(true);
            if (messages.Any(match) || attempt == 30) return messages.Where(match).ToList();
            await Task.Delay(500);
        }
    }

    public Task DisposeAsync()
    {
        foreach (var server in _servers)
        {
            server.Kill(entireProcessTree: true);
            server.WaitForExit();
        }
        _crl?.Stop();
        if (_ca is not null)
        {
            using var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadWrite);
            store.Remove(_ca);
        }
        _dir.Delete(true);
        return Task.CompletedTask;
    }

    private async Task<ImapClient> ConnectAsync()
    {
        var client = new ImapClient();
        await client.ConnectAsync(Host, ImapPort, SecureSocketOptions.SslOnConnect);
        await client.AuthenticateAsync(User, Password);
        return client;
    }

    private static async Task SeedAsync(IMailFolder folder, IEnumerable<(string Subject, string From, string Id, string? Parent, int DaysOld, bool Html, bool Attachment)> seeds)
    {
        foreach (var seed in seeds)
        {
            var body = new BodyBuilder();
            if (seed.Html) body.HtmlBody = $"<html><body><p>{BodyOf(seed.Subject)}</p></body></html>";
            else body.TextBody = BodyOf(seed.Subject);
            if (seed.Attachment) body.Attachments.Add("faktura.pdf", "%PDF-1.4 test"u8.ToArray(), new ContentType("application", "pdf"));
            var date = DateTimeOffset.UtcNow.AddDays(-seed.DaysOld);
            var message = new MimeMessage { Subject = seed.Subject, MessageId = seed.Id, Date = date, Body = body.ToMessageBody() };
            message.From.Add(MailboxAddress.Parse(seed.From));
            message.To.Add(MailboxAddress.Parse("alice@example.test"));
            if (seed.Parent is not null)
            {
                message.InReplyTo = seed.Parent;
                message.References.Add(seed.Parent);
            }
            await folder.AppendAsync(message, MessageFlags.None, date);
        }
    }

    private void MakeCertificates(string d, int crlPort)
    {
        var now = DateTimeOffset.UtcNow;
        using var caKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var caRequest = new CertificateRequest("CN=Garnorix Mail Test CA", caKey, HashAlgorithmName.SHA256);
        caRequest.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        caRequest.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
        caRequest.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(caRequest.PublicKey, false));
        var ca = caRequest.CreateSelfSigned(now.AddHours(-1), now.AddDays(2));

        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var request = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256);
        var names = new SubjectAlternativeNameBuilder();
        names.AddDnsName("localhost");
        request.CertificateExtensions.Add(names.Build());
        request.CertificateExtensions.Add(X509AuthorityKeyIdentifierExtension.CreateFromCertificate(ca, true, false));
        request.CertificateExtensions.Add(CertificateRevocationListBuilder.BuildCrlDistributionPointExtension([$"http://localhost:{crlPort}/ca.crl"]));
        using var server = request.Create(ca, now.AddHours(-1), now.AddDays(2), RandomNumberGenerator.GetBytes(8));
        File.WriteAllText(Path.Combine(d, "server.crt"), server.ExportCertificatePem());
        File.WriteAllText(Path.Combine(d, "server.key"), key.ExportPkcs8PrivateKeyPem());

        var crl = new CertificateRevocationListBuilder().Build(ca, 1, now.AddDays(2), HashAlgorithmName.SHA256);
        _crl = new HttpListener();
        _crl.Prefixes.Add($"http://localhost:{crlPort}/");
        _crl.Start();
        _ = Task.Run(async () =>
        {
            while (_crl.IsListening)
            {
                var context = await _crl.GetContextAsync();
                await context.Response.OutputStream.WriteAsync(crl);
                context.Response.Close();
            }
        });

        _ca = X509CertificateLoader.LoadCertificate(ca.RawData);
        using var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadWrite);
        store.Add(_ca);
    }

    private void Start(string command)
    {
        var process = Process.Start(new ProcessStartInfo("/bin/sh", ["-c", command]))
            ?? throw new InvalidOperationException(command);
        _servers.Add(process);
    }

    private async Task WaitForPortAsync(int port)
    {
        for (var attempt = 0; attempt < 100; attempt++)
        {
            try
            {
                using var probe = new TcpClient();
                await probe.ConnectAsync(Host, port);
                return;
            }
            catch (SocketException)
            {
                await Task.Delay(100);
            }
        }
        var logs = string.Join("\n", _dir.GetFiles("*.log").Concat(_dir.GetFiles("*.out")).Select(f => File.ReadAllText(f.FullName)));
        throw new InvalidOperationException($"The mail servers did not start (port {port}).\n{logs}");
    }

    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    private static string ServersDir([CallerFilePath] string source = "") => Path.Combine(Path.GetDirectoryName(source)!, "Servers");
}
