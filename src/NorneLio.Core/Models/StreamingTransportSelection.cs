namespace NorneLio.Core.Models;

/// <summary>
/// Chooses the peer-to-peer transport for a streaming request or response.
///
/// SCTP is used when it is configured for the whole peer or requested by the
/// player; otherwise HTTP.
/// </summary>
public static class StreamingTransport
{
    public const string Http = "http";

    public const string Sctp = "sctp";

    public static string Choose(string configured, string requestedByPlayer)
    {
        // Any other value, including null or empty, falls back to Http; the comparison ignores
        // case, so "SCTP" counts as Sctp.
        return string.Equals(configured, Sctp, StringComparison.OrdinalIgnoreCase)
            || string.Equals(requestedByPlayer, Sctp, StringComparison.OrdinalIgnoreCase)
                ? Sctp
                : Http;
    }
}
