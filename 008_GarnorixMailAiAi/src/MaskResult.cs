namespace Garnorix.MailAi.Ai;

/// <summary>Masked text plus a count per placeholder kind, for previews and the operation log.</summary>
public sealed record MaskResult(string Text, IReadOnlyDictionary<string, int> Counts);
