namespace NorneLio.Core.Exceptions;

/// <summary>
/// The server rejected the session, so the user must sign in again.
/// Carries a user-facing message.
/// </summary>
public sealed class SessionExpiredException : Exception
{
    /// <summary>
    /// The message is fixed for the user; no constructor takes an inner exception.
    /// </summary>
    public SessionExpiredException() : base("Your session has expired. Please sign in again.") { }
}
