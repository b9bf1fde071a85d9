using Garnorix.MailAi.Domain.Ai;
using Garnorix.MailAi.Domain.Errors;

namespace Garnorix.MailAi.Tests.Domain;

public sealed class DraftReplyTests
{
    private static readonly TimeProvider Clock = TimeProvider.System;

    private static DraftReply Proposed() => DraftReply.Create(Guid.NewGuid(), "Dzień dobry", DraftAuthor.Ai, Clock);

    [Fact]
    public void Approval_NeedsTheUsersConfirmation()
    {
        var ex = Assert.Throws<DomainException>(() => Proposed().Approve(confirmedByUser: false, Clock));
        Assert.Equal("CONSENT_REQUIRED", ex.Code);
    }

    [Fact]
    public void EditingAnApprovedDraft_NeedsApprovalAgain()
    {
        var edited = Proposed().Approve(true, Clock).Edit("Inna treść", Clock);

        Assert.Equal(DraftStatus.Proposed, edited.Status);
        Assert.Equal("Inna treść", edited.Content);
        Assert.Throws<DomainException>(() => edited.MarkSent(Clock));
    }

    [Theory]
    [InlineData("send-unapproved")]
    [InlineData("approve-twice")]
    [InlineData("edit-sent")]
    public void IllegalTransitions_AreConflicts(string transition)
    {
        var draft = Proposed();
        var sent = draft.Approve(true, Clock).MarkSent(Clock);
        Action act = transition switch
        {
            "send-unapproved" => () => draft.MarkSent(Clock),
            "approve-twice" => () => draft.Approve(true, Clock).Approve(true, Clock),
            _ => () => sent.Edit("x", Clock),
        };

        Assert.Equal("CONFLICT", Assert.Throws<DomainException>(act).Code);
    }
}
