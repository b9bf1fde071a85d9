// Stand-in for the vendor's backend HTTP API and the AI providers' HTTP APIs, which can't be had here.
// A small ASP.NET Core app bound to 127.0.0.1; run it alone (dotnet run --project stubs/Garnorix.MailAi.Stubs -- --port 5080)
// or start it from tests with StubServer.StartAsync.
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;

namespace Garnorix.MailAi.Stubs;

public sealed class StubServer : IAsyncDisposable
{
    private readonly WebApplication _app;

    private StubServer(WebApplication app, Uri baseAddress, BackendStubState backend)
    {
        _app = app;
        BaseAddress = baseAddress;
        Backend = backend;
    }

    public Uri BaseAddress { get; }

    /// <summary>The backend stand-in's state, for a test to read or set.</summary>
    public BackendStubState Backend { get; }

    public static async Task<StubServer> StartAsync(int port = 0)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
        var app = builder.Build();
        var backend = BackendStub.Map(app);
        AiProviderStub.Map(app);
        await app.StartAsync();
        var address = app.Urls.First();
        return new StubServer(app, new Uri(address.EndsWith('/') ? address : address + "/"), backend);
    }

    public async ValueTask DisposeAsync()
    {
        await _app.StopAsync();
        await _app.DisposeAsync();
    }

    public static async Task Main(string[] args)
    {
        var portIndex = Array.IndexOf(args, "--port");
        var port = portIndex >= 0 && portIndex + 1 < args.Length ? int.Parse(args[portIndex + 1]) : 5080;
        await using var server = await StartAsync(port);
        Console.WriteLine($"Stand-ins listening on {server.BaseAddress}");
        await server._app.WaitForShutdownAsync();
    }
}
