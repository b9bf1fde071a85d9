namespace Garnorix.MailAi.Ai.Pii;

using System.Diagnostics.Tracing;

public static partial class PlaceholderEngine
{
    private static readonly PlaceholderEventSource Log = new();

    /// <summary>Events of the pre-redaction layer; a secret is only ever reported masked.</summary>
    [EventSource(Name = "Garnorix-MailAi-Pii")]
    private sealed class PlaceholderEventSource : EventSource
    {
        [Event(1, Level = EventLevel.Verbose)]
        public void DetectionScanned() => WriteEvent(1);

        [Event(2, Level = EventLevel.Warning)]
        public void SecretBlocked(string masked) => WriteEvent(2, masked);

        [Event(3, Level = EventLevel.Informational)]
        public void PiiPrototypeScrubbed(string kind) => WriteEvent(3, kind);
    }
}
