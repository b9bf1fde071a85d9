namespace Garnorix.MailAi.Mail;

/// <summary>
/// Normalizes provider message identifiers before they enter local storage.
/// Some IMAP servers return ids carrying surrounding whitespace or stray CR/LF;
/// all control and whitespace characters are removed.
/// </summary>
internal static class MessageIds
{
    public static string? Sanitize(string? id)
    {
        // Null and empty are returned as given, but an id that is all whitespace or control
        // characters becomes null, e.g. " \r\n" gives null.
        if (string.IsNullOrEmpty(id)) return id;

        // Characters are removed anywhere, not only at the ends: "ab c\r\n" becomes "abc".
        var cleaned = new string(id.Where(c => !char.IsControl(c) && !char.IsWhiteSpace(c)).ToArray());
        return cleaned.Length == 0 ? null : cleaned;
    }

    /// <summary>
    /// Sanitizes an identifier for use in an outgoing Message-ID header. Surrounding whitespace
    /// and angle brackets are trimmed; the identifier is rejected when it is empty, longer than
    /// 512 characters, or contains anything outside printable ASCII or an angle bracket.
    /// Everything else (including '@') is kept. Returns null when no safe header
    /// identifier can be derived — the caller should then omit the Message-ID and let the provider
    /// assign its own.
    /// </summary>
    public static string? ForOutgoingHeader(string? id)
    {
        // Trim surrounding whitespace so "  abc@domain  " is accepted, but do not strip
        // arbitrary internal characters.
        var cleaned = id?.Trim().Trim('<', '>');
        // All leading and trailing brackets are trimmed before the check, so "<<x@host>>" becomes
        // "x@host"; the 512 limit applies to the trimmed value.
        if (string.IsNullOrEmpty(cleaned) || cleaned.Length > 512) return null;

        // Reject any character that would break header framing or that RFC 5322 forbids in
        // msg-id: control characters, whitespace, non-ASCII, or angle brackets. Everything else is kept.
        if (cleaned.Any(c => c < '!' || c > '~' || c == '<' || c == '>'))
        {
            return null;
        }

        return cleaned;
    }
}
