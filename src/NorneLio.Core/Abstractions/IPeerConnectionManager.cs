namespace NorneLio.Core.Abstractions;

/// <summary>
/// Lifecycle control for the signaling connection.
/// </summary>
public interface IPeerConnectionManager : IAsyncDisposable
{
    /// <summary>Start maintaining the connection.</summary>
    void Start();

    /// <summary>Stop and close the connection.</summary>
    Task StopAsync();
}
