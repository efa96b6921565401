// Part of the stand-in for the NorneLio peer server (REST API + signaling relay), for tests and local runs.
// Standalone run: dotnet run --project stubs/PeerServer -- --urls http://127.0.0.1:5080
using NorneLio.PeerServer;

var builder = WebApplication.CreateBuilder(args);
var config = builder.Configuration;
var signalingHost = config["Signaling:Host"];
var options = new PeerServerOptions
{
    SignalingPath = Uri.TryCreate(signalingHost, UriKind.Absolute, out var host) ? host.AbsolutePath : "/peer",
    AccessTokenLifetime = TimeSpan.FromSeconds(config.GetValue("PeerServer:AccessTokenLifetimeSeconds", 900)),
    TurnServers = config.GetSection("PeerServer:TurnServers").Get<List<TurnServer>>() ?? [],
};

var (app, _, _) = PeerServerApp.Build(builder, options, config["urls"] ?? "http://127.0.0.1:5080");
app.Logger.LogInformation("Peer server stand-in: REST at the root, signaling relay at {Path}", PeerServerApp.NormalisePath(options.SignalingPath));
app.Run();
