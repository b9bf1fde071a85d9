/*
 * Item models for the main window's lists. FolderListItem describes either an account header row
 * or a folder row with its count and indent. MessageItemViewModel takes a snapshot of a mail
 * message's display text when it is constructed.
 */
using System.Globalization;
using Garnorix.MailAi.Application;
using Garnorix.MailAi.Domain.Ai;
using Garnorix.MailAi.Domain.Mail;
using Garnorix.MailAi.Windows.Infrastructure;

namespace Garnorix.MailAi.Windows.ViewModels;

public sealed class FolderListItem
{
    public required string Title { get; init; }
    public bool IsHeader { get; init; }
    public Guid AccountId { get; init; }
    public MailFolder? Folder { get; init; }
    public int Count { get; init; }
    public string Subtitle { get; init; } = string.Empty;

    /// <summary>
    /// Headers and folders with a zero count show no number; the invariant culture keeps the digits
    /// independent of the user's locale.
    /// </summary>
    public string CountText => IsHeader || Count == 0 ? string.Empty : Count.ToString(CultureInfo.InvariantCulture);
    /// <summary>
    /// Headers sit at 12, a top-level folder at 20 and a folder with a ParentId at 36.
    /// </summary>
    public double IndentLeft => IsHeader ? 12 : 12 + (Folder?.ParentId is null ? 8 : 24);
}

public sealed class MessageItemViewModel
{
    public MessageItemViewModel(MailMessage message, DateTimeOffset now)
    {
        Message = message;
        // All values are computed once from the message and the supplied time, so When does not
        // change later; a new item must be built to refresh it.
        Subject = string.IsNullOrWhiteSpace(message.Subject) ? "(bez tematu)" : message.Subject;
        From = string.IsNullOrWhiteSpace(message.FromName) ? message.FromEmail : message.FromName!;
        When = UiStrings.When(message.ReceivedAt, now);
        Snippet = message.Snippet;
        HasAttachments = message.HasAttachments;
        // Unanalyzed messages get no label, and every status except Completed and Failed gets the
        // muted tone.
        AnalysisText = message.AnalysisStatus == AnalysisStatus.NotAnalyzed ? string.Empty : UiStrings.Analysis(message.AnalysisStatus);
        AnalysisTone = message.AnalysisStatus switch
        {
            AnalysisStatus.Completed => "success",
            AnalysisStatus.Failed => "danger",
            _ => "muted"
        };
    }

    public MailMessage Message { get; }
    public Guid Id => Message.Id;
    public string Subject { get; }
    public string From { get; }
    public string When { get; }
    public string Snippet { get; }
    public bool HasAttachments { get; }
    public string AnalysisText { get; }
    public string AnalysisTone { get; }
}
