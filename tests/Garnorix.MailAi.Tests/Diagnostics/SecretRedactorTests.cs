using Garnorix.MailAi.Diagnostics;
using Garnorix.MailAi.Domain.Errors;

namespace Garnorix.MailAi.Tests.Diagnostics;

public sealed class SecretRedactorTests
{
    [Theory]
    [InlineData("login failed: password=hunter2!", "hunter2")]
    [InlineData("Authorization: Bearer abcdefgh12345678", "abcdefgh12345678")]
    [InlineData("{\"refreshToken\": \"r3fr3sh-value\"}", "r3fr3sh-value")]
    [InlineData("key sk-proj-abcdefghijklmnop1234 rejected", "sk-proj-abcdefghijklmnop1234")]
    [InlineData("imaps://jan:tajne@imap.example.com/INBOX", "tajne")]
    [InlineData("from jan.kowalski@firma.example", "jan.kowalski")]
    [InlineData(@"C:\Users\jkowalski\AppData\Local", "jkowalski")]
    public void Redact_MasksSecretsAndPersonalData(string text, string secret)
    {
        string redacted = SecretRedactor.Redact(text);

        Assert.DoesNotContain(secret, redacted);
        Assert.Contains("[REDACTED]", redacted);
    }

    [Fact]
    public void Redact_KeepsAddressesAndPathsWhenTheOptionsSaySo()
    {
        var options = new RedactionOptions { RedactEmails = false, RedactUserPaths = false };
        const string text = @"jan@firma.example C:\Users\jan";

        Assert.Equal(text, SecretRedactor.Redact(text, options));
    }

    [Fact]
    public void Describe_GivesCodeAndRedactedChain_CutToLength()
    {
        var ex = new DomainException("PROVIDER_AUTH_FAILED", "login refused", cause: new InvalidOperationException("pwd=s3cret"));

        string text = SecretRedactor.Describe(ex, 300);
        Assert.Equal("DomainException(PROVIDER_AUTH_FAILED): login refused ---> InvalidOperationException: pwd=[REDACTED]", text);
        Assert.Equal(20, SecretRedactor.Describe(ex, 20).Length);
    }

    [Fact]
    public async Task DiagnosticEvents_AreStoredRedacted()
    {
        var sink = new InMemoryDiagnosticSink();

        await sink.ErrorAsync("mail", "SYNC_FAILED", new Exception("token=abc123 for jan@firma.example"));

        var stored = Assert.Single(sink.Events);
        Assert.DoesNotContain("abc123", stored.Message);
        Assert.DoesNotContain("jan@firma.example", stored.Message);
    }
}
