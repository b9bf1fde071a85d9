/*
 * Backs a page of privacy and mailbox settings. Each setter that changes a value starts a
 * fire-and-forget save: the privacy flags save the whole privacy settings, and the per-folder
 * count saves the mailbox settings. Each save reports success or a translated domain error as a
 * banner through the UI host. LoadAsync fills the properties from stored settings while the
 * _loading flag suppresses those saves. Three commands clear the AI cache, clear cached message
 * bodies, or delete all mail data; the last raises DataDeleted afterwards.
 */
using Garnorix.MailAi.Application;
using Garnorix.MailAi.Application.Services;
using Garnorix.MailAi.Domain.Settings;
using Garnorix.MailAi.Windows.Infrastructure;

namespace Garnorix.MailAi.Windows.ViewModels;

public sealed class PrivacyViewModel : ObservableObject
{
    private readonly CoreServices _core;
    private readonly IUiHost _host;
    /// <summary>
    /// True while LoadAsync assigns properties, so their setters skip saving. Without it, loading
    /// would write every value straight back and show one banner per changed property.
    /// </summary>
    private bool _loading;
    public IReadOnlyList<int> MessagesPerFolderChoices { get; } = MailboxSettings.Choices;

    public PrivacyViewModel(CoreServices core, IUiHost host)
    {
        _core = core;
        _host = host;
        ClearAiCacheCommand = new AsyncRelayCommand(ClearAiAsync);
        ClearBodiesCommand = new AsyncRelayCommand(ClearBodiesAsync);
        DeleteAllCommand = new AsyncRelayCommand(DeleteAllAsync);
    }

    public AsyncRelayCommand ClearAiCacheCommand { get; }
    public AsyncRelayCommand ClearBodiesCommand { get; }
    public AsyncRelayCommand DeleteAllCommand { get; }

    public event EventHandler? DataDeleted;

    private bool _aiEnabled;
    public bool AiEnabled
    {
        get => _aiEnabled;
        set
        {
            if (SetProperty(ref _aiEnabled, value))
            {
                OnPropertyChanged(nameof(AutoAnalysisAvailable));
                // The save is started without awaiting, so the setter returns at once.
                // AutoAnalysisAvailable is re-announced because it mirrors this flag.
                _ = SaveAsync();
            }
        }
    }

    private bool _autoAnalysis;
    public bool AutoAnalysis
    {
        get => _autoAnalysis;
        set
        {
            if (SetProperty(ref _autoAnalysis, value))
            {
                _ = SaveAsync();
            }
        }
    }

    private bool _redact = true;
    public bool Redact
    {
        get => _redact;
        set
        {
            if (SetProperty(ref _redact, value))
            {
                _ = SaveAsync();
            }
        }
    }

    private bool _cacheBodies = true;
    public bool CacheBodies
    {
        get => _cacheBodies;
        set
        {
            if (SetProperty(ref _cacheBodies, value))
            {
                _ = SaveAsync();
            }
        }
    }

    private int _maxContextChars = 6000;
    public int MaxContextChars
    {
        get => _maxContextChars;
        set
        {
            if (SetProperty(ref _maxContextChars, value))
            {
                _ = SaveAsync();
            }
        }
    }

    public bool AutoAnalysisAvailable => _aiEnabled;

    private int _messagesPerFolder = 300;
    public int MessagesPerFolder
    {
        get => _messagesPerFolder;
        set
        {
            if (SetProperty(ref _messagesPerFolder, value))
            {
                _ = SaveMailboxAsync();
            }
        }
    }

    public async Task LoadAsync(CancellationToken ct = default)
    {
        // The privacy settings are read before the flag is raised. The flag then covers every
        // assignment, including the awaited mailbox read, and finally clears it even if that read
        // throws.
        var current = await _core.Privacy.GetAsync(ct);
        _loading = true;
        try
        {
            AiEnabled = current.AiEnabled;
            AutoAnalysis = current.AutoAnalysisEnabled;
            Redact = current.RedactPersonalData;
            CacheBodies = current.CacheMessageBodies;
            MaxContextChars = current.MaxContextChars;
            var mailbox = await _core.Store.Settings.GetMailboxAsync(ct);
            // Missing mailbox settings fall back to 300, the same as the field's initial value.
            MessagesPerFolder = mailbox?.MessagesPerFolder ?? 300;
        }
        finally
        {
            _loading = false;
        }
    }

    private async Task SaveMailboxAsync()
    {
        if (_loading)
        {
            return;
        }

        try
        {
            // Only MessagesPerFolder is written here. The banner tells the user the value applies
            // from the next refresh.
            await _core.Store.Settings.SetMailboxAsync(
                new MailboxSettings { MessagesPerFolder = _messagesPerFolder });
            _host.Notify("Ustawienia poczty zapisane. Obowiązują od następnego odświeżenia.", BannerKind.Success);
        }
        catch (Garnorix.MailAi.Domain.Errors.DomainException ex)
        {
            _host.Notify(ErrorTranslator.ToMessage(ex), BannerKind.Error);
        }
    }

    private async Task SaveAsync()
    {
        if (_loading)
        {
            return;
        }

        try
        {
            // Every save writes all five privacy values together, not only the one that changed.
            // Auto-analysis is stored as true only when AI is enabled, so AI off with
            // auto-analysis on stores false while the checkbox still shows true. MaxContextChars
            // is clamped on save, so 100 is stored as 500 and 50000 as 20000, while the property
            // keeps the unclamped value.
            await _core.Privacy.SaveAsync(new PrivacySettings
            {
                AiEnabled = _aiEnabled,
                AutoAnalysisEnabled = _aiEnabled && _autoAnalysis,
                RedactPersonalData = _redact,
                CacheMessageBodies = _cacheBodies,
                MaxContextChars = Math.Clamp(_maxContextChars, 500, 20000),
            });
            _host.Notify("Ustawienia prywatności zapisane.", BannerKind.Success);
        }
        catch (Garnorix.MailAi.Domain.Errors.DomainException ex)
        {
            _host.Notify(ErrorTranslator.ToMessage(ex), BannerKind.Error);
        }
    }

    private async Task ClearAiAsync(CancellationToken ct)
    {
        // If the user declines, the method returns and nothing is cleared.
        if (!await _host.ConfirmAsync("Wyczyścić pamięć AI?",
            "Zapisane streszczenia, klasyfikacje i zadania zostaną usunięte. Szkice odpowiedzi i wiadomości pozostaną.", "Wyczyść"))
        {
            return;
        }

        var result = await _core.Privacy.ClearAiCacheAsync(ct);
        _host.Notify($"Usunięto {result.Removed} zapisanych wyników AI.", BannerKind.Success);
    }

    private async Task ClearBodiesAsync(CancellationToken ct)
    {
        // Runs without a confirmation prompt, unlike the other two commands.
        var result = await _core.Privacy.ClearBodyCacheAsync(ct);
        _host.Notify($"Usunięto {result.Removed} zapamiętanych treści wiadomości.", BannerKind.Success);
    }

    private async Task DeleteAllAsync(CancellationToken ct)
    {
        if (!await _host.ConfirmAsync("Usunąć wszystkie dane poczty z tego komputera?",
            "Zostaną usunięte wszystkie skrzynki z wiadomościami, zapamiętanymi treściami, wynikami AI i szkicami oraz zapisane hasła. Poczta na serwerach pozostanie nietknięta. Tej operacji nie można cofnąć.",
            "Usuń wszystko", danger: true))
        {
            return;
        }

        var result = await _core.Privacy.DeleteAllMailDataAsync(ct);
        _host.Notify($"Usunięto dane {result.Removed} skrzynek.", BannerKind.Info);
        // Raised only after deletion has completed and been reported, so subscribers can reload.
        // If the deletion throws, the event is not raised.
        DataDeleted?.Invoke(this, EventArgs.Empty);
    }
}
