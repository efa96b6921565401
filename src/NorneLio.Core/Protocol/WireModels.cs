/*
 * JSON shapes carried in messages: offered file metadata, search hits, stream open replies, SDP
 * and ICE signals, and Personal Cloud operation replies with their entries and roots. Most keys
 * are pinned to snake_case with JsonPropertyName. SearchResultWire, SdpSignal and most of
 * IceCandidateSignal carry no such attribute, so their keys follow whatever serializer options are
 * in use. Required members make deserialization fail when their key is missing, while the other
 * members fall back to their defaults.
 */
using System.Text.Json.Serialization;

namespace NorneLio.Core.Protocol;

/// <summary>One file of a transfer offer.</summary>
public sealed class PeerFileMetadata
{
    [JsonPropertyName("file_id")]
    public required string FileId { get; init; }

    [JsonPropertyName("name")]
    public required string Name { get; init; }

    /// <summary>
    /// Size is required, so an offer entry without a size fails to deserialize rather than reading
    /// as zero.
    /// </summary>
    [JsonPropertyName("size")]
    public required long Size { get; init; }

    [JsonPropertyName("mime")]
    public string? Mime { get; init; }

    [JsonPropertyName("modified_at")]
    public long ModifiedAt { get; init; }

    [JsonPropertyName("hash_algorithm")]
    public string? HashAlgorithm { get; init; }

    [JsonPropertyName("hash")]
    public string? Hash { get; init; }

    /// <summary>The sender's folder of this file, '/'-separated; null for a file sent on its own.</summary>
    [JsonPropertyName("relative_path")]
    public string? RelativePath { get; init; }
}

/// <summary>The resolved transfer spec an approved policy ask hands back.</summary>
public sealed record PeerResolvedSpec;

public sealed class SearchResultWire
{
    public required string DeviceId { get; init; }
    public required string DeviceName { get; init; }
    public required string RootId { get; init; }
    public required string Name { get; init; }
    public required string RelativePath { get; init; }
    public bool IsDirectory { get; init; }
    public long Size { get; init; }
    public long ModifiedAt { get; init; }
}

public sealed class StreamOpenResultWire
{
    /// <summary>
    /// RequestId falls back to an empty string and Ok to false when absent, so a reply lacking
    /// either key still deserializes but reads as not ok.
    /// </summary>
    [JsonPropertyName("request_id")]
    public string RequestId { get; init; } = "";

    [JsonPropertyName("ok")]
    public bool Ok { get; init; }

    [JsonPropertyName("error")]
    public string? Error { get; init; }

    [JsonPropertyName("connect_id")]
    public string? ConnectId { get; init; }

    [JsonPropertyName("total_size")]
    public long TotalSize { get; init; }

    [JsonPropertyName("mime_type")]
    public string? MimeType { get; init; }
}

public sealed class SdpSignal
{
    public required string Sdp { get; init; }
    public string? IdentityAlgorithm { get; init; }
    public string? IdentityPublicKey { get; init; }
    public string? IdentitySignature { get; init; }
}

public sealed class IceCandidateSignal
{
    public required string Candidate { get; init; }
    /// <summary>
    /// SdpMid falls back to an empty string, not null, when the key is missing.
    /// </summary>
    public string SdpMid { get; init; } = "";

    /// <summary>
    /// The explicit name pins this one key to sdp_mline_index whatever naming policy the serializer
    /// options apply to the other members.
    /// </summary>
    [JsonPropertyName("sdp_mline_index")]
    public int SdpMLineIndex { get; init; }
}

/// <summary>The reply to a Personal Cloud request (<c>fs_*_result</c>).</summary>
public sealed class CloudOpResult
{
    [JsonPropertyName("request_id")]
    public string RequestId { get; init; } = "";

    [JsonPropertyName("ok")]
    public bool Ok { get; init; }

    [JsonPropertyName("error")]
    public string? Error { get; init; }

    /// <summary>
    /// Entries, Entry and Roots are all nullable, and each stays null when the reply omits that
    /// key.
    /// </summary>
    [JsonPropertyName("entries")]
    public List<CloudEntryWire>? Entries { get; init; }

    [JsonPropertyName("entry")]
    public CloudEntryWire? Entry { get; init; }

    [JsonPropertyName("roots")]
    public List<CloudRootWire>? Roots { get; init; }
}

public sealed class CloudEntryWire
{
    [JsonPropertyName("name")]
    public required string Name { get; init; }

    [JsonPropertyName("relative_path")]
    public required string RelativePath { get; init; }

    [JsonPropertyName("is_directory")]
    public bool IsDirectory { get; init; }

    [JsonPropertyName("size")]
    public long Size { get; init; }

    [JsonPropertyName("modified_at")]
    public long ModifiedAt { get; init; }
}

public sealed class CloudRootWire
{
    [JsonPropertyName("root_id")]
    public required string RootId { get; init; }

    [JsonPropertyName("display_name")]
    public required string DisplayName { get; init; }
}
