/*
 * Flags with a shared default instance, defaulting to redacting email addresses and user paths.
 */
namespace Garnorix.MailAi.Diagnostics;

public sealed record RedactionOptions
{
    public static RedactionOptions Default { get; } = new();
    public bool RedactEmails { get; init; } = true;
    public bool RedactUserPaths { get; init; } = true;
}
