using Garnorix.MailAi.Domain.Ai;

namespace Garnorix.MailAi.Ai.Help;

/// <summary>
/// The one place that turns a user question about the app into an AI task: the local
/// manuals ride along as the reference text, the question as the content. Kept out of the
/// Engine so the exact same task shape is testable without a socket in between.
/// </summary>
public static class SupportAssistantRequest
{
    /// <summary>
    /// The caller supplies the idempotency key; the same key marks a retry of one operation for the
    /// operation log.
    /// </summary>
    public static AiTaskRequest Create(string question, HelpLibrary library, string idempotencyKey) =>
        new()
        {
            Operation = AiOperationType.HelpAssistant,
            IdempotencyKey = idempotencyKey,
            Content = question,
            ReferenceText = library.BuildReference(question),
            Language = "pl",
        };
}
