using NorneLio.PeerServer;

namespace NorneLio.Tests;

/// <summary>The peer server stand-in, in-process on 127.0.0.1, shared by one test class.</summary>
public sealed class PeerServerFixture : IAsyncLifetime
{
    public PeerServerHost Server { get; private set; } = null!;

    /// <summary>
    /// Through IClassFixture, one server starts per test class and is disposed after that class's
    /// tests.
    /// </summary>
    public async Task InitializeAsync() => Server = await PeerServerHost.StartAsync();

    public async Task DisposeAsync() => await Server.DisposeAsync();
}
