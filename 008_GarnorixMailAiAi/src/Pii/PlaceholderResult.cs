namespace Garnorix.MailAi.Ai.Pii;

/// <summary>
/// Single result from <see cref="PlaceholderEngine.Anonymize"/>: the returned
/// string plus the placeholder→original mapping. Treated as sensitive in its
/// entirety; the mapping is in memory only.
/// </summary>
public sealed record PlaceholderResult(string Anonymized, IReadOnlyDictionary<string, string> Mapping);
