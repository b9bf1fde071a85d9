using System.Globalization;
using System.Text.Json;
using Garnorix.MailAi.Ai.Providers;
using Garnorix.MailAi.Domain.Errors;
using Garnorix.MailAi.Domain.Security;
using Garnorix.MailAi.Storage;

namespace Garnorix.MailAi.Application;

/// <summary>
/// Where settings come from, highest precedence first:
///   1. runtime environment        2. config.json in the app data root (the user's saved choice)
///   3. dev.local.json             4. release.json                 5. built-in defaults
/// This class owns the file formats and their precedence; <see cref="SaveAsync"/> persists the user's choice.
/// </summary>
public static class AppConfigLoader
{
    /// <summary>
    /// All three file names are resolved against fixed roots: config.json and dev.local.json under
    /// AppPaths.Root, release.json under the release directory.
    /// </summary>
    public const string ConfigFileName = "config.json";
    public const string DevFileName = "dev.local.json";
    public const string ReleaseFileName = "release.json";

    /// <summary>
    /// Web defaults read property names case-insensitively and write camelCase, so "backendBaseUrl"
    /// and "BackendBaseUrl" both bind.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    public static AppOptions Load(AppPaths paths, Func<string, string?>? environment = null, string? releaseDirectory = null)
    {
        ArgumentNullException.ThrowIfNull(paths);
        // A null lookup means the process environment.
        environment ??= Environment.GetEnvironmentVariable;
        var options = new AppOptions();

        // 4. release.json next to the executable (only shippable fields: mode, backend URL, AI kind, update key, allowlist).
        var release = ReadFile<ReleaseConfig>(Path.Combine(releaseDirectory ?? AppContext.BaseDirectory, ReleaseFileName));
        // A missing release.json leaves the built-in defaults untouched.
        if (release is not null)
        {
            // UpdatePublicKey and UpdateAllowedHosts are set only here, so without release.json
            // they keep their defaults.
            options = options with
            {
                Mode = ParseMode(release.Mode) ?? options.Mode,
                BackendBaseUrl = string.IsNullOrWhiteSpace(release.BackendBaseUrl) ? options.BackendBaseUrl : release.BackendBaseUrl!.Trim(),
                Ai = ApplyAi(options.Ai, NonEmpty(release.Ai?.Kind), null, null, null, null, null, null),
                UpdatePublicKey = NonEmpty(release.Update?.PublicKey),
                UpdateAllowedHosts = release.Update?.AllowedHosts?.Select(NonEmpty).OfType<string>().ToList() ?? [],
            };
        }

        // 2. config.json — the user's own decision.
        var user = ReadFile<UserConfig>(Path.Combine(paths.Root, ConfigFileName));
        if (user is not null)
        {
            // A whitespace-only URL falls through to the lower layer, and a non-blank one is kept
            // untrimmed.
            options = options with
            {
                Mode = ParseMode(user.Mode) ?? options.Mode,
                BackendBaseUrl = string.IsNullOrWhiteSpace(user.BackendBaseUrl) ? options.BackendBaseUrl : user.BackendBaseUrl,
            };
        }

        // 3. dev.local.json — never shipped; skipped when Production with a backend URL is already chosen,
        //    so a dev setting cannot silently override it.
        var devSkipped = options.Mode == AppMode.Production && !string.IsNullOrWhiteSpace(options.BackendBaseUrl);
        var dev = devSkipped ? null : ReadFile<DevConfig>(Path.Combine(paths.Root, DevFileName));
        if (dev?.Ai is { } devAi)
        {
            options = options with { Ai = ApplyAi(options.Ai, devAi.Kind, devAi.Model, devAi.BaseUrl, devAi.InputUsdPerMillionTokens, devAi.OutputUsdPerMillionTokens, devAi.Temperature, devAi.MaxTokensParameter) };
        }

        // 1. Environment variables — always win.
        options = options with
        {
            Mode = ParseMode(environment("GARNORIX_MODE")) ?? options.Mode,
            BackendBaseUrl = NonEmpty(environment("GARNORIX_BACKEND_URL")) ?? options.BackendBaseUrl,
            SandboxMonthlyAiLimit = ParseInt(environment("GARNORIX_SANDBOX_LIMIT")) ?? options.SandboxMonthlyAiLimit,
        };
        // The same guard also blocks the GARNORIX_AI_* variables, so under Production with a
        // backend URL the AI settings come from release.json alone.
        if (!devSkipped)
        {
            options = options with
            {
                Ai = ApplyAi(
                    options.Ai,
                    NonEmpty(environment("GARNORIX_AI_KIND")),
                    NonEmpty(environment("GARNORIX_AI_MODEL")),
                    NonEmpty(environment("GARNORIX_AI_BASE_URL")),
                    ParseDecimal(environment("GARNORIX_AI_INPUT_USD_PER_MTOK")),
                    ParseDecimal(environment("GARNORIX_AI_OUTPUT_USD_PER_MTOK")),
                    ParseDouble(environment("GARNORIX_AI_TEMPERATURE")),
                    NonEmpty(environment("GARNORIX_AI_MAX_TOKENS_PARAM"))),
            };
        }

        // 5. Built-in defaults — Sandbox uses the mock AI when no layer set AI values.
        var aiUnset = options.Ai.BaseUrl.Length == 0 && options.Ai.Model.Length == 0;
        // Checks only BaseUrl and Model, so a Kind or price set by a layer is discarded when both
        // are empty.
        return options.Mode == AppMode.Sandbox && aiUnset ? options with { Ai = AiProviderOptions.MockDefaults } : options;
    }

    /// <summary>
    /// Persists Mode + backend URL only, via a temp file that replaces config.json.
    /// <paramref name="backendBaseUrl"/> may be empty (Sandbox) — stored as-is.
    /// </summary>
    public static async Task SaveAsync(AppPaths paths, AppMode mode, string backendBaseUrl, CancellationToken cancellationToken = default)
    {
        paths.EnsureCreated();
        // Lowercased so that ParseMode reads the value back on the next Load.
        var config = new UserConfig { Mode = mode.ToString().ToLowerInvariant(), BackendBaseUrl = backendBaseUrl };
        var path = Path.Combine(paths.Root, ConfigFileName);
        var temp = path + ".tmp";
        // If the write fails or is cancelled, only the .tmp file is left and config.json keeps its
        // previous content; a stale .tmp is overwritten next time.
        await File.WriteAllTextAsync(temp, JsonSerializer.Serialize(config, JsonOptions), cancellationToken).ConfigureAwait(false);
        File.Move(temp, path, overwrite: true);
    }

    /// <summary>
    /// The AI API key resolver: environment variable &gt; dev.local.json ('ai.apiKey') &gt; the secret store.
    /// </summary>
    public static Func<CancellationToken, Task<string?>> CreateAiKeyResolver(AppPaths paths, ISecretStore secrets, Func<string, string?>? environment = null)
    {
        environment ??= Environment.GetEnvironmentVariable;
        // dev.local.json is re-read on every call and is not subject to the Production skip that
        // Load applies.
        return async ct =>
        {
            if (NonEmpty(environment("GARNORIX_AI_API_KEY")) is { } envKey)
            {
                return envKey;
            }

            if (NonEmpty(ReadFile<DevConfig>(Path.Combine(paths.Root, DevFileName))?.Ai?.ApiKey) is { } devKey)
            {
                return devKey;
            }

            // The secret store is consulted only when neither the environment nor the dev file
            // supplies a non-blank key.
            return await secrets.GetAsync("garnorix/ai/api-key", ct).ConfigureAwait(false);
        };
    }

    /// <summary>
    /// Null or blank arguments keep the current value, so no layer can clear a field back to empty.
    /// </summary>
    private static AiProviderOptions ApplyAi(AiProviderOptions current, string? kind, string? model, string? baseUrl, decimal? input, decimal? output, double? temperature = null, string? maxTokensParameter = null) =>
        current with
        {
            Kind = NonEmpty(kind) ?? current.Kind,
            Model = NonEmpty(model) ?? current.Model,
            BaseUrl = NonEmpty(baseUrl) ?? current.BaseUrl,
            InputUsdPerMillionTokens = input ?? current.InputUsdPerMillionTokens,
            OutputUsdPerMillionTokens = output ?? current.OutputUsdPerMillionTokens,
            Temperature = temperature ?? current.Temperature,
            MaxTokensParameter = NonEmpty(maxTokensParameter) ?? current.MaxTokensParameter,
        };

    private static T? ReadFile<T>(string path) where T : class
    {
        // An absent file means "layer not present"; an unreadable or malformed one fails the whole
        // Load.
        if (!File.Exists(path))
        {
            return null;
        }

        try
        {
            // A file containing just the JSON literal null also yields null and is treated as
            // absent.
            return JsonSerializer.Deserialize<T>(File.ReadAllText(path), JsonOptions);
        }
        catch (Exception exception) when (exception is JsonException or IOException or UnauthorizedAccessException)
        {
            throw new DomainException("PROVIDER_NOT_CONFIGURED", $"The configuration file '{Path.GetFileName(path)}' could not be read.", cause: exception);
        }
    }

    /// <summary>
    /// Unrecognised or blank values return null, so the lower layer's mode is kept.
    /// </summary>
    private static AppMode? ParseMode(string? value) => value?.Trim().ToLowerInvariant() switch
    {
        "sandbox" => AppMode.Sandbox,
        "production" => AppMode.Production,
        _ => null,
    };

    private static string? NonEmpty(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// NumberStyles.None accepts digits only: "-5", " 20" or an overflowing value give null and
    /// keep the default.
    /// </summary>
    private static int? ParseInt(string? value) => int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out var number) ? number : null;

    /// <summary>
    /// Invariant culture fixes the decimal point, so "0.7" parses the same on every locale;
    /// exponents like "7e-1" are accepted.
    /// </summary>
    private static double? ParseDouble(string? value) => double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var number) ? number : null;

    private static decimal? ParseDecimal(string? value) => decimal.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var number) ? number : null;

    /// <summary>What SaveAsync writes.</summary>
    private sealed class UserConfig
    {
        public string? Mode { get; set; }

        public string? BackendBaseUrl { get; set; }
    }

    /// <summary>
    /// release.json.
    /// </summary>
    private sealed class ReleaseConfig
    {
        public string? Mode { get; set; }

        public string? BackendBaseUrl { get; set; }

        public ReleaseAiConfig? Ai { get; set; }

        public ReleaseUpdateConfig? Update { get; set; }
    }

    private sealed class ReleaseAiConfig
    {
        public string? Kind { get; set; }
    }

    /// <summary>
    /// The update section of release.json.
    /// </summary>
    private sealed class ReleaseUpdateConfig
    {
        public string? PublicKey { get; set; }

        public List<string>? AllowedHosts { get; set; }
    }

    private sealed class DevConfig
    {
        public DevAiConfig? Ai { get; set; }
    }

    /// <summary>
    /// Developer overrides for the AI provider, including an optional API key.
    /// </summary>
    private sealed class DevAiConfig
    {
        public string? Kind { get; set; }

        public string? Model { get; set; }

        public string? BaseUrl { get; set; }

        public decimal? InputUsdPerMillionTokens { get; set; }

        public decimal? OutputUsdPerMillionTokens { get; set; }

        public double? Temperature { get; set; }

        public string? MaxTokensParameter { get; set; }

        public string? ApiKey { get; set; }
    }
}
