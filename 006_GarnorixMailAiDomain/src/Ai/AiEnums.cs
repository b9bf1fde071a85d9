/*
 * Declares the enumerations for AI operations, their outcomes, the artifacts they produce, the
 * category and priority given to messages, and reply drafts with their state and author.
 */
namespace Garnorix.MailAi.Domain.Ai;

// Stored by member name (EnumCodes), so members may be added but not renamed.

public enum AiOperationType
{
    MessageSummary,
    ThreadSummary,
    Classification,
    ExtractTasks,
    ToneIntent,
    CreateDraft,
    ImproveDraft,
    SupportAssistant,
}

public enum AiOperationStatus
{
    Succeeded,
    Failed,
    Cancelled,
    Blocked,
}

public enum AiArtifactType
{
    /// <summary>
    /// None is the first member, so a default AiArtifactType is None.
    /// </summary>
    None,
    Summary,
    ThreadSummary,
    Classification,
    TaskList,
    ToneIntent,
    ReplyDraft,
    RewrittenText,
}

public enum MessageCategory
{
    Emergency,
    IssueRequest,
    ContractType,
    Invoice,
    QuotationInquiry,
    SpamSecurity,
    NewsletterAdvertisement,
}

public enum MessagePriority
{
    /// <summary>
    /// Declared in ascending order, so comparing the numeric values follows priority.
    /// </summary>
    Low,
    Medium,
    High,
    Critical,
}

public enum DraftStatus
{
    Proposed,
    Approved,
    Sent,
    Discarded,
}

public enum DraftAuthor
{
    Ai,
    User,
}
