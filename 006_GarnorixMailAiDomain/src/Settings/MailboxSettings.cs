namespace Garnorix.MailAi.Domain.Settings;

public sealed record MailboxSettings
{
    /// <summary>How many of the newest messages each folder keeps, as offered on the settings screen.</summary>
    public static IReadOnlyList<int> Choices { get; } = [100, 300, 500, 1000];

    public const int DefaultMessagesPerFolder = 300;

    public int MessagesPerFolder { get; init; } = DefaultMessagesPerFolder;

    /// <summary>A value outside <see cref="Choices"/> falls back to the default.</summary>
    public MailboxSettings Validated() => Choices.Contains(MessagesPerFolder) ? this : this with { MessagesPerFolder = DefaultMessagesPerFolder };
}
