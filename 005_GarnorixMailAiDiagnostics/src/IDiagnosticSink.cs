using Garnorix.MailAi.Domain.Diagnostics;

namespace Garnorix.MailAi.Diagnostics;

/// <summary>Where diagnostic events go: the local database, or memory in tests.</summary>
public interface IDiagnosticSink
{
    Task WriteAsync(DiagnosticEvent diagnosticEvent, CancellationToken cancellationToken = default);
}
