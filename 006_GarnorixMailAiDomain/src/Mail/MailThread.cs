namespace Garnorix.MailAi.Domain.Mail;

/// <summary>
/// A logical conversation grouping of <see cref="MailMessage"/>s that share a provider thread id.
/// </summary>
public sealed record MailThread
{
    public required string ThreadKey { get; init; }

    public required Guid LocalAccountId { get; init; }

    /// <summary>Subject of the earliest message, with reply/forward prefixes stripped.</summary>
    public required string Subject { get; init; }

    public required IReadOnlyList<Guid> MessageIds { get; init; }

    public required DateTimeOffset LastReceivedAt { get; init; }

    public required IReadOnlyList<string> ParticipantEmails { get; init; }

    public int MessageCount => MessageIds.Count;

    /// <summary>
    /// Builds threads from the given messages, bucketed by <see cref="MailMessage.EffectiveThreadKey"/>.
    /// Result is ordered by most recent activity first.
    /// </summary>
    public static IReadOnlyList<MailThread> Group(IEnumerable<MailMessage> messages)
    {
        ArgumentNullException.ThrowIfNull(messages);

        // Keying on the account as well keeps equal thread ids from different accounts in separate
        // threads.
        return messages
            .GroupBy(m => (m.LocalAccountId, Key: m.EffectiveThreadKey))
            .Select(g =>
            {
                // Groups are never empty, so ordered[0] (earliest, gives Subject) and ordered[^1]
                // (latest) always exist; OrderBy is stable, so ties keep input order.
                List<MailMessage> ordered = g.OrderBy(m => m.ReceivedAt).ToList();
                return new MailThread
                {
                    ThreadKey = g.Key.Key,
                    LocalAccountId = g.Key.LocalAccountId,
                    Subject = NormalizeSubject(ordered[0].Subject),
                    MessageIds = ordered.Select(m => m.Id).ToList(),
                    LastReceivedAt = ordered[^1].ReceivedAt,
                    ParticipantEmails = ordered.Select(m => m.FromEmail).Distinct(StringComparer.OrdinalIgnoreCase).ToList(),
                };
            })
            .OrderByDescending(t => t.LastReceivedAt)
            .ToList();
    }

    /// <summary>
    /// Matched case-insensitively with the colon included, so a subject starting "Reply" is left
    /// alone.
    /// </summary>
    private static readonly string[] SubjectPrefixes = ["re:", "fwd:", "fw:", "odp:", "pd:"];

    /// <summary>Strips repeated reply/forward prefixes ("Re: Fwd: ") and trims whitespace.</summary>
    public static string NormalizeSubject(string subject)
    {
        string value = (subject ?? string.Empty).Trim();
        bool stripped = true;
        // Repeat until a full pass removes nothing: "Odp: RE: Fwd: Oferta" becomes "Oferta", and a
        // subject made only of prefixes becomes empty.
        while (stripped)
        {
            stripped = false;
            foreach (string prefix in SubjectPrefixes)
            {
                if (value.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                {
                    value = value[prefix.Length..].TrimStart();
                    stripped = true;
                }
            }
        }

        return value;
    }
}
