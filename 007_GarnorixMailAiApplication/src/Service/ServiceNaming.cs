using System.Security.Cryptography;
using System.Text;
using Garnorix.MailAi.Storage;

namespace Garnorix.MailAi.Application.Service;

/// <summary>
/// Names shared by the service and the desktop app, one set per data root. The hash is the one the
/// desktop's own mutex uses, but the prefix differs, so the app and the service never block each other.
/// </summary>
public static class ServiceNaming
{
    public static string MutexName(AppPaths paths) => $@"Local\GarnorixMailAi-Service-{Hash(paths)}";

    public static string PipeName(AppPaths paths) => $"GarnorixMailAi-Service-{Hash(paths)}";

    private static string Hash(AppPaths paths) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(paths.Root.ToUpperInvariant())))[..16];
}
