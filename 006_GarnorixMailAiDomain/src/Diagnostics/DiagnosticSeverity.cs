/*
 * Severity levels for diagnostics: Info, Warning and Error, valued 0 to 2.
 */
namespace Garnorix.MailAi.Domain.Diagnostics;

public enum DiagnosticSeverity
{
    Info,
    Warning,
    Error,
}
