/*
 * Severity-named helpers turn a message or exception into a DiagnosticEvent and hand it to an
 * IDiagnosticSink. WriteAsync redacts the message, stamps it with the supplied clock or the system
 * clock, and validates it before writing. Sink failures are swallowed, but cancellation still
 * reaches the caller. InMemoryDiagnosticSink stores events in a list guarded by a lock and hands
 * out copies of it.
 */
using Garnorix.MailAi.Domain.Diagnostics;

namespace Garnorix.MailAi.Diagnostics;

public static class DiagnosticSinkExtensions
{
    public static Task InfoAsync(this IDiagnosticSink sink, string component, string code, string message, TimeProvider? clock = null, CancellationToken cancellationToken = default)
        => WriteAsync(sink, DiagnosticSeverity.Info, component, code, message, clock, cancellationToken);

    public static Task WarningAsync(this IDiagnosticSink sink, string component, string code, string message, TimeProvider? clock = null, CancellationToken cancellationToken = default)
        => WriteAsync(sink, DiagnosticSeverity.Warning, component, code, message, clock, cancellationToken);

    public static Task ErrorAsync(this IDiagnosticSink sink, string component, string code, string message, TimeProvider? clock = null, CancellationToken cancellationToken = default)
        => WriteAsync(sink, DiagnosticSeverity.Error, component, code, message, clock, cancellationToken);

    // Exceptions are described through the redactor before they reach any sink; raw exception objects
    // (whose ToString() can embed URLs, headers, stack frames) must never be a log message argument.
    public static Task ErrorAsync(this IDiagnosticSink sink, string component, string code, Exception exception, TimeProvider? clock = null, CancellationToken cancellationToken = default)
        => WriteAsync(sink, DiagnosticSeverity.Error, component, code, SecretRedactor.Describe(exception, 300), clock, cancellationToken);

    /// <summary>
    /// Every public overload ends up here, so each message is redacted here even when the caller
    /// already passed described text.
    /// </summary>
    private static async Task WriteAsync(
        IDiagnosticSink sink, DiagnosticSeverity severity, string component, string code,
        string message, TimeProvider? clock, CancellationToken cancellationToken)
    {
        // Validated() runs outside the try block, so anything it throws reaches the caller instead
        // of being swallowed like a sink failure.
        var diagnosticEvent = new DiagnosticEvent
        {
            Id = Guid.NewGuid(),
            Severity = severity,
            Component = component,
            Code = code,
            Message = SecretRedactor.Redact(message),
            CreatedAt = (clock ?? TimeProvider.System).GetUtcNow()
        }.Validated();

        // Only the sink call is guarded. OperationCanceledException is left to propagate so
        // callers can still stop, while any other exception is discarded.
        try
        {
            await sink.WriteAsync(diagnosticEvent, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // A logging failure must never crash the operation it is observing.
        }
    }
}

public sealed class InMemoryDiagnosticSink : IDiagnosticSink
{
    private readonly List<DiagnosticEvent> _events = [];
    private readonly Lock _gate = new();

    public IReadOnlyList<DiagnosticEvent> Events
    {
        // Returns a snapshot copied under the lock, so callers can enumerate it while other
        // threads keep adding events.
        get { lock (_gate) return [.._events]; }
    }

    /// <summary>
    /// Completes synchronously and never looks at the cancellation token.
    /// </summary>
    public Task WriteAsync(DiagnosticEvent diagnosticEvent, CancellationToken cancellationToken = default)
    {
        lock (_gate)
        {
            _events.Add(diagnosticEvent);
        }

        return Task.CompletedTask;
    }
}
