using System.Text.RegularExpressions;
using Garnorix.MailAi.Domain.Errors;
using Garnorix.MailAi.Domain.Mail;
using Garnorix.MailAi.Domain.Validation;

namespace Garnorix.MailAi.Tests.Domain;

public sealed class GuardTests
{
    [Theory]
    [InlineData("empty-id")]
    [InlineData("negative")]
    [InlineData("blank")]
    [InlineData("too-long")]
    [InlineData("optional-too-long")]
    [InlineData("out-of-range")]
    [InlineData("email")]
    [InlineData("pattern")]
    public void Refusals_AreValidationErrorsNamingTheField(string rule)
    {
        Action check = rule switch
        {
            "empty-id" => () => Guard.NotEmpty(Guid.Empty, "f"),
            "negative" => () => Guard.NonNegative(-0.01m, "f"),
            "blank" => () => Guard.NotBlank("   ", "f", max: 10),
            "too-long" => () => Guard.NotBlank(new string('x', 11), "f", max: 10),
            "optional-too-long" => () => Guard.OptionalText(" abcdef ", "f", 5),
            "out-of-range" => () => Guard.InRange(65536, "f", 1, 65535),
            "email" => () => Guard.Email("jan@localhost", "f"),
            _ => () => Guard.Matches("xyz", "f", new Regex("^[0-9]+$"), "digits"),
        };

        var ex = Assert.Throws<DomainException>(check);
        Assert.Equal("VALIDATION_FAILED", ex.Code);
        Assert.Equal("f", ex.Details["field"]);
    }

    [Fact]
    public void AcceptedText_IsTrimmed_AndBlankOptionalTextIsNull()
    {
        Assert.Equal("abc", Guard.NotBlank("  abc ", "f", max: 3));
        Assert.Null(Guard.OptionalText("  ", "f", 3));
        Assert.Equal("jan@example.com", Guard.Email(" jan@example.com ", "f"));
    }

    [Fact]
    public void MailAccountCreate_RefusesAnInvalidAddress()
    {
        var ex = Assert.Throws<DomainException>(() => MailAccount.Create(
            MailProviderKind.Mock, "Sandbox", "not-an-address", MailAuthType.None, TimeProvider.System));
        Assert.Equal("EmailAddress", ex.Details["field"]);
    }
}
