/*
 * Describes a folder that belongs to an account, identified both by a local Guid and by the
 * provider's string id. Validated checks both Guids and returns a copy with the provider id and
 * name as the guards return them, capped at 500 and 250 characters. Kind is not stored but
 * recomputed from Name on every read.
 */
using Garnorix.MailAi.Domain.Validation;

namespace Garnorix.MailAi.Domain.Mail;

/// <summary>
/// Znane rodzaje folderów pocztowych. Klasyfikacja po nazwie jest heurystyką wyłącznie wyświetlaną
/// — nie wpływa na logikę synchronizacji (synchronizujemy wszystkie).
/// </summary>
public enum FolderKind
{
    Inbox,
    Sent,
    Drafts,
    Archive,
    Junk,
    Trash,
    Other,
}

public sealed record MailFolder
{
    public required Guid Id { get; init; }

    public required Guid LocalAccountId { get; init; }

    public required string ProviderFolderId { get; init; }

    public required string Name { get; init; }

    public Guid? ParentId { get; init; }

    public DateTimeOffset? LastSyncAt { get; init; }

    /// <summary>
    /// Because Kind is computed, it follows Name on copies made with with-expressions.
    /// </summary>
    public FolderKind Kind => GuessKind(Name);

    public MailFolder Validated()
    {
        Guard.NotEmpty(Id, nameof(Id));
        Guard.NotEmpty(LocalAccountId, nameof(LocalAccountId));
        return this with
        {
            ProviderFolderId = Guard.NotBlank(ProviderFolderId, nameof(ProviderFolderId), max: 500),
            Name = Guard.NotBlank(Name, nameof(Name), max: 250),
        };
    }

    /// <summary>
    /// The name is trimmed and lowercased invariantly, then matched exactly against English and
    /// Polish names. For example "  Sent Items " becomes "sent items" and maps to Sent. A nested
    /// path such as "inbox/archive" matches nothing and maps to Other.
    /// </summary>
    private static FolderKind GuessKind(string name) => name.Trim().ToLowerInvariant() switch
    {
        "inbox" or "odebrane" or "skrzynka odbiorcza" => FolderKind.Inbox,
        "sent" or "sent items" or "wysłane" or "wyslane" or "elementy wysłane" => FolderKind.Sent,
        "draft" or "drafts" or "szkice" or "wersje robocze" => FolderKind.Drafts,
        "archiwum" or "archive" => FolderKind.Archive,
        "junk" or "spam" or "junk e-mail" or "wiadomości-śmieci" => FolderKind.Junk,
        "trash" or "kosz" or "elementy usunięte" or "deleted items" => FolderKind.Trash,
        _ => FolderKind.Other,
    };
}
