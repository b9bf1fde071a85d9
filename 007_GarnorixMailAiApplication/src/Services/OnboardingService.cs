/*
 * Records the result of the first-run wizard. CompleteAsync merges the user's AI and redaction
 * choices into the stored privacy settings, leaving the other privacy fields unchanged, and then
 * sets the onboarding_completed flag that IsCompletedAsync reads.
 */
using Garnorix.MailAi.Storage;

namespace Garnorix.MailAi.Application.Services;

/// <summary>Privacy choices collected by the onboarding wizard.</summary>
public sealed record OnboardingChoices
{
    public bool EnableAi { get; init; }

    /// <summary>
    /// Redaction is on unless the caller turns it off, while EnableAi starts false.
    /// </summary>
    public bool RedactPersonalData { get; init; } = true;
}

/// <summary>
/// First-run flow.
/// </summary>
public sealed class OnboardingService
{
    private readonly LocalStore store;

    public OnboardingService(LocalStore store)
    {
        this.store = store;
    }

    /// <summary>
    /// A flag that was never stored reads as null, which counts as not completed.
    /// </summary>
    public async Task<bool> IsCompletedAsync(CancellationToken cancellationToken = default) =>
        await store.Settings.GetAsync<bool?>("onboarding_completed", cancellationToken).ConfigureAwait(false) ?? false;

    public async Task CompleteAsync(OnboardingChoices choices, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(choices);

        Domain.Settings.PrivacySettings privacy = await store.Settings.GetPrivacyAsync(cancellationToken).ConfigureAwait(false);
        await store.Settings.SetPrivacyAsync(
            privacy with { AiEnabled = choices.EnableAi, RedactPersonalData = choices.RedactPersonalData },
            cancellationToken).ConfigureAwait(false);
        // The flag is written last, so if saving the privacy settings throws, onboarding stays
        // incomplete.
        await store.Settings.SetAsync("onboarding_completed", true, cancellationToken)
            .ConfigureAwait(false);
    }
}
