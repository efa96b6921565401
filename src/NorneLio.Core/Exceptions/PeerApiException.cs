namespace NorneLio.Core.Exceptions;

/// <summary>
/// Thrown by <see cref="Abstractions.IPeerApiClient"/> for a server-reported
/// failure or a malformed response.
/// </summary>
public sealed class PeerApiException : Exception
{
    /// <summary>
    /// Status and code are both optional: a malformed response may carry neither.
    /// </summary>
    public PeerApiException(string message, int? httpStatusCode = null, string? errorCode = null)
        : base(message)
    {
        HttpStatusCode = httpStatusCode;
        ErrorCode = errorCode;
    }

    /// <summary>
    /// Null when no HTTP status applies.
    /// </summary>
    public int? HttpStatusCode { get; }

    /// <summary>
    /// Machine-readable code clients branch on (e.g. "MFA_REQUIRED"),
    /// independent of the human-readable message.
    /// </summary>
    public string? ErrorCode { get; }
}
