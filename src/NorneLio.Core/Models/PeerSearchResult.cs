namespace NorneLio.Core.Models;

/// <summary>
/// A file or folder found while browsing/searching a peer's remote tree.
/// </summary>
public sealed record PeerSearchResult
{
    /// <summary>
    /// The peer that owns <see cref="Entry"/>.
    /// </summary>
    public required string DeviceId { get; init; }

    public required string DeviceName { get; init; }

    /// <summary>
    /// The root that holds <see cref="Entry"/>.
    /// </summary>
    public required string RootId { get; init; }

    /// <summary>
    /// Entry metadata as shown to the user.
    /// </summary>
    public required CloudEntry Entry { get; init; }

    /// <summary>
    /// Empty string, not null, when not set; Address and DiscoveredVia default the same way.
    /// </summary>
    public string PeerId { get; init; } = string.Empty;

    public string Address { get; init; } = string.Empty;

    /// <summary>
    /// 0 when not set.
    /// </summary>
    public int Port { get; init; }

    /// <summary>
    /// Tag naming how the peer was found.
    /// </summary>
    public string DiscoveredVia { get; init; } = string.Empty;

    /// <summary>
    /// Defaults to the UTC time the record was created when not set.
    /// </summary>
    public DateTimeOffset LastSeen { get; init; } = DateTimeOffset.UtcNow;
}
