using System.Text.Json;

namespace Garnorix.MailAi.Domain.Serialization;

/// <summary>The one JSON shape for settings, stored provider settings and the service status file.</summary>
public static class JsonDefaults
{
    public static JsonSerializerOptions Options { get; } = new(JsonSerializerDefaults.Web);
}
