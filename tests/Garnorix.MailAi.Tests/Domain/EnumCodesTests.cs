using Garnorix.MailAi.Domain.Ai;
using Garnorix.MailAi.Domain.Diagnostics;
using Garnorix.MailAi.Domain.Errors;
using Garnorix.MailAi.Domain.Limits;
using Garnorix.MailAi.Domain.Mail;
using Garnorix.MailAi.Domain.Serialization;

namespace Garnorix.MailAi.Tests.Domain;

public sealed class EnumCodesTests
{
    [Fact]
    public void EveryStoredEnum_RoundTripsThroughItsCode()
    {
        RoundTrip<AiOperationType>();
        RoundTrip<AiOperationStatus>();
        RoundTrip<AiArtifactType>();
        RoundTrip<MessageCategory>();
        RoundTrip<MessagePriority>();
        RoundTrip<DraftStatus>();
        RoundTrip<DraftAuthor>();
        RoundTrip<AnalysisStatus>();
        RoundTrip<BodyCachePolicy>();
        RoundTrip<DiagnosticSeverity>();
        RoundTrip<SubscriptionStatus>();
    }

    [Fact]
    public void Codes_MatchTheLiteralsTheSqlUses()
    {
        Assert.Equal("succeeded", AiOperationStatus.Succeeded.ToCode());
        Assert.Equal("not_analyzed", EnumCodes.ToCode(AnalysisStatus.NotAnalyzed));
        Assert.Equal("discarded", DraftStatus.Discarded.ToCode());
        Assert.Equal("past_due", SubscriptionStatus.PastDue.ToCode());
    }

    [Fact]
    public void UnknownCode_IsRefused()
    {
        Assert.Throws<DomainException>(() => EnumCodes.Parse<DraftStatus>("deleted"));
    }

    private static void RoundTrip<TEnum>() where TEnum : struct, Enum
    {
        var codes = Enum.GetValues<TEnum>().Select(v => v.ToCode()).ToList();
        Assert.Equal(codes.Count, codes.Distinct().Count());
        Assert.All(Enum.GetValues<TEnum>(), v => Assert.Equal(v, EnumCodes.Parse<TEnum>(v.ToCode())));
    }
}
