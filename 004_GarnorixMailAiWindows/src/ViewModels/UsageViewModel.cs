/*
 * Fills a usage page. LoadAsync asks the usage service for a refreshed snapshot and derives the
 * plan, limit, billing-period, notice and cost texts from it. It then rebuilds the per-type table
 * and the list of recent operations. The notice switch takes the first matching case, so an
 * exhausted limit is shown even when offline or in sandbox mode. RefreshCommand reruns the same
 * load, and IsLoaded becomes true only after a load completes.
 */
using System.Collections.ObjectModel;
using Garnorix.MailAi.Application;
using Garnorix.MailAi.Domain.Ai;
using Garnorix.MailAi.Windows.Infrastructure;

namespace Garnorix.MailAi.Windows.ViewModels;

/// <summary>
/// Display row with preformatted strings for direct binding; Tokens reads "input / output".
/// </summary>
public sealed record UsageRow(string Operation, int Count, string Tokens, string Cost, string AverageDuration);
/// <summary>
/// Tone carries "success", "warning" or "danger", derived from the operation status for styling.
/// </summary>
public sealed record OperationRow(string When, string Operation, string Model, string Status, string Cost, string Duration, string Tone);

public sealed class UsageViewModel : ObservableObject
{
    private readonly CoreServices _core;

    public ObservableCollection<UsageRow> ByType { get; } = [];
    public ObservableCollection<OperationRow> Recent { get; } = [];

    public UsageViewModel(CoreServices core)
    {
        _core = core;
        RefreshCommand = new AsyncRelayCommand(ct => LoadAsync(ct));
    }

    public AsyncRelayCommand RefreshCommand { get; }

    private string _planText = string.Empty;
    public string PlanText { get => _planText; private set => SetProperty(ref _planText, value); }

    private string _periodText = string.Empty;
    public string PeriodText { get => _periodText; private set => SetProperty(ref _periodText, value); }

    private string _usageText = string.Empty;
    public string UsageText { get => _usageText; private set => SetProperty(ref _usageText, value); }

    private double _usedRatio;
    public double UsedRatio { get => _usedRatio; private set => SetProperty(ref _usedRatio, value); }

    private string _noticeText = string.Empty;
    public string NoticeText { get => _noticeText; private set => SetProperty(ref _noticeText, value); }

    private string _noticeTone = "muted";
    public string NoticeTone { get => _noticeTone; private set => SetProperty(ref _noticeTone, value); }

    private string _costText = string.Empty;
    public string CostText { get => _costText; private set => SetProperty(ref _costText, value); }

    private bool _isLoaded;
    public bool IsLoaded { get => _isLoaded; private set => SetProperty(ref _isLoaded, value); }

    public async Task LoadAsync(CancellationToken ct = default)
    {
        // Passes refresh: true on every load, including each Refresh.
        var usage = await _core.Usage.GetAsync(refresh: true, ct);
        var entitlement = usage.Entitlement;

        // With no entitlement data, shows placeholder texts and sets the progress ratio to zero.
        if (entitlement is null)
        {
            PlanText = "Brak informacji o planie";
            UsageText = "Połącz się z serwerem, aby zobaczyć plan i limit.";
            UsedRatio = 0;
        }
        else
        {
            PlanText = UiStrings.PlanTitle(entitlement);
            UsageText = $"Wykorzystano {entitlement.Usage.Used} z {entitlement.Usage.Limit} operacji AI (pozostało {entitlement.Usage.Remaining})";
            UsedRatio = entitlement.Usage.UsedRatio;
        }

        // Dates are converted to local time. The cancellation suffix is appended only when
        // CancelAtPeriodEnd is true; a null entitlement compares as not true, so it adds nothing.
        PeriodText = $"Okres rozliczeniowy: {usage.PeriodStart.ToLocalTime():d MMM} – {usage.PeriodEnd.ToLocalTime():d MMM yyyy}" +
                     (entitlement?.CancelAtPeriodEnd == true ? " • subskrypcja zakończy się z końcem okresu" : string.Empty);

        (NoticeText, NoticeTone) = usage switch
        {
            { LimitReached: true } => ("Limit AI w tym okresie został wyczerpany. Poczta i operacje lokalne działają bez ograniczeń; AI wróci po odnowieniu okresu.", "danger"),
            { LimitWarning: true } => ("Zbliżasz się do limitu AI w tym okresie.", "warning"),
            { IsOffline: true } => ("Jesteś offline — pokazuję ostatnio zapamiętane dane. Operacje AI są wstrzymane.", "warning"),
            { EntitlementIsStale: true } => ("Dane planu są nieaktualne — odśwież po przywróceniu połączenia.", "warning"),
            { IsSandbox: true } => ("Tryb testowy: limit i koszty są symulowane, nic nie jest naliczane.", "info"),
            _ => (string.Empty, "muted"),
        };

        // Totals come from the local register, not from the server entitlement, and get a
        // simulation marker in sandbox mode.
        CostText = $"Koszt w tym okresie (lokalny rejestr): {UiStrings.Money(usage.Local.CostUsd)} • wejście {usage.Local.InputTokens} / wyjście {usage.Local.OutputTokens} tokenów" +
                   (usage.IsSandbox ? " • symulacja" : string.Empty);

        // The collections are cleared and refilled rather than replaced, so bound views keep the
        // same instances.
        ByType.Clear();
        foreach (var row in usage.Local.ByType)
        {
            ByType.Add(new UsageRow(UiStrings.Operation(row.OperationType), row.Count, $"{row.InputTokens} / {row.OutputTokens}",
                UiStrings.Money(row.CostUsd), $"{row.AverageDurationMs:0} ms"));
        }

        Recent.Clear();
        // Asks for at most 25 operations created between one year ago and one day ahead of the
        // current UTC time.
        var operations = await _core.Store.Operations.ListAsync(
            DateTimeOffset.UtcNow.AddYears(-1), DateTimeOffset.UtcNow.AddDays(1), 25, ct);
        foreach (var op in operations)
        {
            // Relative time uses the core clock. Mock operations get a simulation marker after the
            // model name, and an error code, when present, is appended in parentheses. Cost
            // prefers the actual value and falls back to the estimate. Succeeded maps to success,
            // Blocked to warning, and any other status to danger.
            Recent.Add(new OperationRow(
                UiStrings.When(op.CreatedAt, _core.Clock.GetUtcNow()),
                UiStrings.Operation(op.OperationType),
                op.IsMock ? $"{op.Model} (symulacja)" : op.Model,
                UiStrings.OperationStatus(op.Status) + (op.ErrorCode is null ? string.Empty : " (" + op.ErrorCode + ")"),
                UiStrings.Money(op.ActualCostUsd ?? op.EstimatedCostUsd),
                $"{op.DurationMs} ms",
                op.Status == AiOperationStatus.Succeeded ? "success"
                    : op.Status == AiOperationStatus.Blocked ? "warning"
                    : "danger"));
        }

        IsLoaded = true;
    }
}
