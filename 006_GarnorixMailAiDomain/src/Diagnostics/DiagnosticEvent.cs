/*
 * Holds one immutable diagnostic record. Validated returns a normalized copy: Component and Code
 * go through Guard.NotBlank with a length of 100, and Message is capped.
 */
namespace Garnorix.MailAi.Domain.Diagnostics;

using Garnorix.MailAi.Domain.Validation;

public sealed record DiagnosticEvent
{
    public const int MaxMessageLength = 1000;

    public required Guid Id { get; init; }
    public required DiagnosticSeverity Severity { get; init; }
    public required string Component { get; init; }
    public required string Code { get; init; }
    public required string Message { get; init; }
    public required DateTimeOffset CreatedAt { get; init; }

    public DiagnosticEvent Validated()
    {
        // A null Message becomes empty so the slice below has a string to work on; for example, a
        // 1500-character message keeps only its first 1000 characters.
        var message = Message ?? string.Empty;
        return this with
        {
            Component = Guard.NotBlank(Component, nameof(Component), 100),
            Code = Guard.NotBlank(Code, nameof(Code), 100),
            Message = message.Length > MaxMessageLength ? message[..MaxMessageLength] : message
        };
    }
}
