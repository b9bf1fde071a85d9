using Garnorix.MailAi.Storage;

namespace Garnorix.MailAi.Application.Services;

/// <summary>
/// <para>
/// ENGLISH: First-run onboarding. Records the initial privacy choices - in particular
/// the decision on whether data is sent to AI. "Completed" is a flag in the
/// settings store, not a presence check.
/// </para>
/// <para>
/// POLSKI: Pierwszy start. Zapisuje wstępne wybory prywatności - w szczególności decyzję
/// o tym, czy dane idą do AI. "Ukończone" to flaga w sklepie ustawień, nie sprawdzenie
/// obecności.
/// </para>
/// </summary>
public sealed class OnboardingService
{
    private readonly LocalStore _store;

    public OnboardingService(LocalStore store)
    {
        _store = store;
    }

    /// <summary>
    /// A missing key reads as null and counts as not completed; only a stored true counts.
    /// </summary>
    public async Task<bool> IsCompletedAsync(CancellationToken cancellationToken = default) =>
        await _store.Settings.GetAsync<bool?>("onboarding_completed", cancellationToken)
            .ConfigureAwait(false) == true;

    public async Task CompleteAsync(OnboardingChoices choices, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(choices);

        // Only the two onboarding choices are overwritten; every other privacy field keeps its
        // stored value through the record copy.
        var privacy = await _store.Settings.GetPrivacyAsync(cancellationToken).ConfigureAwait(false);
        await _store.Settings.SetPrivacyAsync(
            privacy with
            {
                AiEnabled = choices.EnableAi,
                RedactPersonalData = choices.RedactPersonalData,
            },
            cancellationToken).ConfigureAwait(false);

        // The flag is written after the privacy choices, so a failure in between leaves onboarding
        // incomplete and the choices can be made again.
        await _store.Settings.SetAsync("onboarding_completed", true, cancellationToken)
            .ConfigureAwait(false);
    }
}
