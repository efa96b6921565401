using System.Text.Json;
using System.Text.Json.Serialization;

namespace NorneLio.Core.Protocol;

/// <summary>
/// One signaling message: <c>{"event": ..., "payload": {...}}</c>.
/// </summary>
public sealed class PeerEnvelope
{
    [JsonPropertyName("event")]
    public string Event { get; init; } = "";

    [JsonPropertyName("payload")]
    public JsonElement Payload { get; init; }
}

/// <summary>
/// A missing payload has ValueKind Undefined. That envelope is rejected, and so is one whose
/// payload is an array or a scalar.
/// </summary>
public static class PeerEnvelopeValidator
{
    /// <summary>An envelope is handled when it names an event and carries an object payload.</summary>
    public static bool IsSupported(PeerEnvelope envelope) =>
        !string.IsNullOrWhiteSpace(envelope.Event) && envelope.Payload.ValueKind == JsonValueKind.Object;
}
