// Part of the stand-in for the NorneLio peer server (REST API + signaling relay), for tests and local runs.
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;

namespace NorneLio.PeerServer;

public sealed class PeerServerOptions
{
    public TimeSpan AccessTokenLifetime { get; set; } = TimeSpan.FromMinutes(15);

    /// <summary>Path of the signaling relay (the path part of the client's Signaling:Host).</summary>
    public string SignalingPath { get; set; } = "/peer";

    /// <summary>Answered by GET /peer/connectivity/turn; empty by default.</summary>
    public List<TurnServer> TurnServers { get; set; } = [];
}

public sealed class TurnServer
{
    public List<string> Urls { get; set; } = [];
    public string? Username { get; set; }
    public string? Credential { get; set; }
}

/// <summary>A mail the server "sent". Code is the verification code or the reset token.</summary>
public sealed record OutboxMail(string To, string Subject, string Body, string Code);

/// <summary>One POST /peer/transfers/complete report.</summary>
public sealed record CompletedTransfer(
    long UserId,
    string? SenderDeviceId,
    string RecipientDeviceId,
    int FileCount,
    long TotalSizeBytes,
    string? SelectedTransport,
    DateTimeOffset ReportedAt);

/// <summary>Runs the stand-in in-process, bound to 127.0.0.1.</summary>
public sealed class PeerServerHost : IAsyncDisposable
{
    private readonly WebApplication _app;
    private readonly State _state;
    private readonly Relay _relay;

    private PeerServerHost(WebApplication app, State state, Relay relay, string baseUrl, string signalingPath)
    {
        (_app, _state, _relay, BaseUrl) = (app, state, relay, baseUrl);
        SignalingUrl = "ws" + baseUrl["http".Length..] + signalingPath;
    }

    /// <summary>The client's Server:BaseUrl, e.g. http://127.0.0.1:41234 (routes are at the root).</summary>
    public string BaseUrl { get; }

    /// <summary>The client's Signaling:Host, e.g. ws://127.0.0.1:41234/peer.</summary>
    public string SignalingUrl { get; }

    public IReadOnlyList<OutboxMail> Outbox => _state.OutboxSnapshot();

    public IReadOnlyList<CompletedTransfer> CompletedTransfers => _state.TransfersSnapshot();

    /// <summary>Closes every relay socket from the server side.</summary>
    public Task DropConnectionsAsync() => _relay.DropConnectionsAsync();

    public static async Task<PeerServerHost> StartAsync(PeerServerOptions? options = null, string url = "http://127.0.0.1:0")
    {
        options ??= new PeerServerOptions();
        var builder = WebApplication.CreateEmptyBuilder(new WebApplicationOptions());
        builder.WebHost.UseKestrelCore();
        var (app, state, relay) = PeerServerApp.Build(builder, options, url);
        await app.StartAsync();
        var address = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
        return new PeerServerHost(app, state, relay, address.TrimEnd('/'), PeerServerApp.NormalisePath(options.SignalingPath));
    }

    public async ValueTask DisposeAsync()
    {
        await _relay.DropConnectionsAsync();
        await _app.StopAsync();
        await _app.DisposeAsync();
    }
}

/// <summary>The app-building code shared by <see cref="PeerServerHost"/> and Program.cs.</summary>
internal static class PeerServerApp
{
    public static (WebApplication App, State State, Relay Relay) Build(WebApplicationBuilder builder, PeerServerOptions options, string urls)
    {
        foreach (var url in urls.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || uri.Host != "127.0.0.1" || uri.Scheme != "http")
                throw new ArgumentException($"The peer server stand-in binds only to http://127.0.0.1 (got '{url}').");
        }

        builder.WebHost.UseUrls(urls);
        builder.Services.AddRoutingCore();
        var app = builder.Build();
        var state = new State(options);
        var relay = new Relay(state, app.Services.GetRequiredService<ILoggerFactory>().CreateLogger("PeerServer.Relay"));
        app.Lifetime.ApplicationStopping.Register(() => _ = relay.DropConnectionsAsync());
        app.UseWebSockets();
        app.Map(NormalisePath(options.SignalingPath), (RequestDelegate)relay.HandleAsync);
        Endpoints.Map(app, state);
        return (app, state, relay);
    }

    public static string NormalisePath(string path) => "/" + path.Trim().Trim('/');
}
