namespace Garnorix.MailAi.Storage.Settings;

/// <summary>
/// Setting keys stored in the <c>settings</c> table. These are UI/runtime preferences —
/// business configuration (account, rules, policies) is written by the backend sync
/// client into its own tables. The human-approval boundary is a fixed constant, not a
/// setting, so it has no key here.
/// </summary>
public static class SettingKeys
{
    /// <summary>
    /// These strings are stored in the settings table, so renaming one orphans the value already
    /// saved under the old key.
    /// </summary>
    public const string Privacy = "privacy";
    public const string Mailbox = "mailbox";
    public const string OnboardingCompleted = "onboarding_completed";
    /// <summary>
    /// DeviceId is one of these stored values; changing this key would make an existing install
    /// lose the value saved under it.
    /// </summary>
    public const string DeviceId = "device_id";
    /// <summary>Cached backend entitlement snapshot (JSON), refreshed by the backend client.</summary>
    public const string EntitlementSnapshot = "entitlement_snapshot";
    /// <summary>Non-secret session state (subject id, expiry) for the backend; tokens are protected.</summary>
    public const string BackendSession = "backend_session";
    /// <summary>Exact application mode key: local_only | cloud_ai.</summary>
    public const string Mode = "mode";
    /// <summary>Cached update result (last checked version, channel) — no tokens or credentials.</summary>
    public const string UpdateCheck = "update_check";
    /// <summary>Non-secret summary of the last synchronization (counts, time, failures).</summary>
    public const string LastSyncSummary = "last_sync_summary";
    /// <summary>Background-service enabled flag.</summary>
    public const string ServiceEnabled = "service_enabled";
    /// <summary>Whether the background service starts at login (stored locally).</summary>
    public const string ServiceAutostart = "service_autostart";
}
