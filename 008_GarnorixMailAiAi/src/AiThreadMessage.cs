namespace Garnorix.MailAi.Ai;

/// <summary>One earlier message of a thread, as a thread summary reads it.</summary>
public sealed record AiThreadMessage(string FromName, DateTimeOffset ReceivedAt, string Text);
