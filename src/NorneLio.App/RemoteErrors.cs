namespace NorneLio.App;

// Maps remote error codes carried in exception messages to localized text.
internal static class RemoteErrors
{
    public static string ForDisplay(Exception ex)
    {
        var message = ex.Message;
        // A null key means the message carries no known code, so the raw message is shown.
        var key = NorneLio.Core.Models.RemoteErrorText.KeyFor(message);
        return key is not null ? Loc.Get(key) : message;
    }
}
