/*
 * Builds the application options by layering sources over built-in defaults, where each later
 * source overrides only the values it actually supplies: a release file beside the executable,
 * then the per-user config file, then a development file, then environment variables. After
 * layering, sandbox mode throws away every AI setting in favour of mock defaults. SaveAsync writes
 * back only mode and backend URL to the per-user file. The AI key is looked up by a returned
 * delegate that rereads the development file on each call instead of at load time. A present file
 * that cannot be read or parsed surfaces as a DomainException.
 */
using System.Text.Json;
using Garnorix.MailAi.Ai.Providers;
using Garnorix.MailAi.Domain.Errors;
using Garnorix.MailAi.Domain.Security;
using Garnorix.MailAi.Storage;

namespace Garnorix.MailAi.Application;

/// <summary>Loads the out-of-band configuration. The end user only ever chooses the mode; diagnostics may override local files.</summary>
public static class AppConfigLoader
{
    public const string ConfigFileName = "config.json";
    public const string DevFileName = "dev.local.json";
    public const string ReleaseFileName = "release.json";
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    public static AppOptions Load(
        AppPaths paths, Func<string, string?>? environment = null, string? releaseDirectory = null)
    {
        ArgumentNullException.ThrowIfNull(paths);
        // Callers may inject their own name lookup; otherwise the process environment is read.
        environment ??= static name => Environment.GetEnvironmentVariable(name);

        var options = new AppOptions();
        // The release file is looked for in releaseDirectory or the application base directory,
        // not under the user root, and only its mode, backend URL and AI kind are applied.
        var release = ReadFile<ReleaseConfig>(Path.Combine(releaseDirectory ?? AppContext.BaseDirectory, ReleaseFileName));
        if (release is not null)
        {
            options = options with
            {
                Mode = ParseMode(release.Mode) ?? options.Mode,
                BackendBaseUrl = string.IsNullOrWhiteSpace(release.BackendBaseUrl) ? options.BackendBaseUrl : release.BackendBaseUrl.Trim(),
                Ai = ApplyAi(options.Ai, NonEmpty(release.Ai?.Kind), null, null, null, null),
            };
        }

        var user = ReadFile<UserConfig>(Path.Combine(paths.Root, ConfigFileName));
        if (user is not null)
        {
            options = options with
            {
                Mode = ParseMode(user.Mode) ?? options.Mode,
                BackendBaseUrl = string.IsNullOrWhiteSpace(user.BackendBaseUrl) ? options.BackendBaseUrl : user.BackendBaseUrl,
            };
        }

        // Only the Ai section of the development file is used here; its ApiKey is ignored and read
        // instead by the key resolver.
        var dev = ReadFile<DevConfig>(Path.Combine(paths.Root, DevFileName))?.Ai;
        if (dev is not null)
        {
            options = options with
            {
                Ai = ApplyAi(options.Ai, dev.Kind, dev.Model, dev.BaseUrl, dev.InputUsdPerMillionTokens, dev.OutputUsdPerMillionTokens, dev.Temperature, dev.MaxTokensParameter),
            };
        }

        // Environment variables are applied last, so they win; a blank or unparseable value
        // becomes null and keeps the earlier value, for example GARNORIX_SANDBOX_LIMIT set to
        // "1,000" fails to parse and the previous limit stays.
        options = options with
        {
            Mode = ParseMode(environment("GARNORIX_MODE")) ?? options.Mode,
            BackendBaseUrl = NonEmpty(environment("GARNORIX_BACKEND_URL")) ?? options.BackendBaseUrl,
            SandboxMonthlyAiLimit = ParseInt(environment("GARNORIX_SANDBOX_LIMIT")) ?? options.SandboxMonthlyAiLimit,
            Ai = ApplyAi(options.Ai, NonEmpty(environment("GARNORIX_AI_KIND")), NonEmpty(environment("GARNORIX_AI_MODEL")), NonEmpty(environment("GARNORIX_AI_BASE_URL")),
                ParseDecimal(environment("GARNORIX_AI_INPUT_USD_PER_MTOK")), ParseDecimal(environment("GARNORIX_AI_OUTPUT_USD_PER_MTOK")), ParseDouble(environment("GARNORIX_AI_TEMPERATURE")), NonEmpty(environment("GARNORIX_AI_MAX_TOKENS_PARAM"))),
        };

        // Sandbox replaces the whole AI block, so AI overrides from the development file or
        // environment have no effect in that mode.
        return options.Mode == AppMode.Sandbox ? options with { Ai = AiProviderOptions.MockDefaults } : options;
    }

    /// <summary>Saves only the small per-user preference. All machine and AI diagnostics remain out of its scope.</summary>
    public static async Task SaveAsync(AppPaths paths, AppMode mode, string backendBaseUrl, CancellationToken cancellationToken = default)
    {
        paths.EnsureCreated();
        // The mode is stored in lower case, which ParseMode reads back since it lowercases before
        // matching.
        var config = new UserConfig { Mode = mode.ToString().ToLowerInvariant(), BackendBaseUrl = backendBaseUrl };
        var path = Path.Combine(paths.Root, ConfigFileName);
        // Writing to a temporary file and then moving it over the target means an interrupted
        // write leaves the previous config.json in place.
        var temp = path + ".tmp";
        await File.WriteAllTextAsync(temp, JsonSerializer.Serialize(config, JsonOptions), cancellationToken).ConfigureAwait(false);
        File.Move(temp, path, overwrite: true);
    }

    /// <summary>
    /// Lazy AI credential lookup: environment, development file, then the secret store.
    /// </summary>
    public static Func<CancellationToken, Task<string?>> CreateAiKeyResolver(AppPaths paths, ISecretStore secrets, Func<string, string?>? environment = null)
    {
        environment ??= static name => Environment.GetEnvironmentVariable(name);
        return async ct =>
        {
            // Order is environment, then development file, then secret store; a blank value at any
            // step falls through to the next.
            var fromEnv = NonEmpty(environment("GARNORIX_AI_API_KEY"));
            if (fromEnv is not null) return fromEnv;
            var fromDev = NonEmpty(ReadFile<DevConfig>(Path.Combine(paths.Root, DevFileName))?.Ai?.ApiKey);
            return fromDev ?? await secrets.GetAsync("garnorix/ai/api-key", ct).ConfigureAwait(false);
        };
    }

    /// <summary>
    /// A null or whitespace string and a null number each leave the current value, so the release
    /// call, which passes nulls for everything but kind, changes at most Kind.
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
        // A missing file means the layer is skipped, whereas a file that exists but fails to read
        // or parse throws.
        if (!File.Exists(path)) return null;
        try { return JsonSerializer.Deserialize<T>(File.ReadAllText(path), JsonOptions); }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            throw new DomainException("PROVIDER_NOT_CONFIGURED", $"The configuration file '{Path.GetFileName(path)}' could not be read.", false, null, ex);
        }
    }

    /// <summary>
    /// Matching trims and ignores case, so " Production " gives Production, while any other text
    /// such as "dev" gives null and keeps the earlier mode.
    /// </summary>
    private static AppMode? ParseMode(string? value) => value?.Trim().ToLowerInvariant() switch { "sandbox" => AppMode.Sandbox, "production" => AppMode.Production, _ => null };
    private static string? NonEmpty(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    /// <summary>
    /// NumberStyles.None rejects signs and surrounding whitespace, so "-5" or " 5" give null.
    /// </summary>
    private static int? ParseInt(string? value) => int.TryParse(value, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var n) ? n : null;
    /// <summary>
    /// Invariant culture means "0.7" parses the same on any machine locale; Float permits sign,
    /// decimal point, exponent and surrounding whitespace but not thousands separators.
    /// </summary>
    private static double? ParseDouble(string? value) => double.TryParse(value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var n) ? n : null;
    private static decimal? ParseDecimal(string? value) => decimal.TryParse(value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var n) ? n : null;

    /// <summary>
    /// These classes mirror the JSON files; the web serializer defaults match property names
    /// case-insensitively and write them in camel case.
    /// </summary>
    private sealed class UserConfig { public string? Mode { get; set; } public string? BackendBaseUrl { get; set; } }
    private sealed class ReleaseConfig { public string? Mode { get; set; } public string? BackendBaseUrl { get; set; } public ReleaseAiConfig? Ai { get; set; } }
    private sealed class ReleaseAiConfig { public string? Kind { get; set; } }
    private sealed class DevConfig { public DevAiConfig? Ai { get; set; } }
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
