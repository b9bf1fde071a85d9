/*
 * Bundles everything needed to build the core services: the loaded options and paths, plus
 * optional replacements for secret storage, content protection, mail, AI provider, clock,
 * background service, environment lookup, backend HTTP handler and device fingerprint.
 */
using Garnorix.MailAi.Ai.Providers;
using Garnorix.MailAi.Domain.Security;
using Garnorix.MailAi.Mail;
using Garnorix.MailAi.Storage.Security;

namespace Garnorix.MailAi.Application;

public sealed class CoreServicesOptions
{
    public AppOptions App { get; init; }
    public Storage.AppPaths Paths { get; init; }
    public ISecretStore? Secrets { get; init; }
    public IContentProtector? Protector { get; init; }
    public IMailAdapterFactory? Mail { get; init; }
    public IAiProviderAdapter? AiProvider { get; init; }
    public TimeProvider? Clock { get; init; }
    public Services.IBackgroundServiceController? Service { get; init; }
    /// <summary>
    /// Same lookup shape that AppConfigLoader accepts in place of real environment variables.
    /// </summary>
    public Func<string, string?>? Environment { get; init; }
    public System.Net.Http.HttpMessageHandler? BackendHandler { get; init; }
    public Backend.IDeviceFingerprintSource? DeviceFingerprint { get; init; }
}
