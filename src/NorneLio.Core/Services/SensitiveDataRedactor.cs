using System.Text.RegularExpressions;

namespace NorneLio.Core.Services;

/// <summary>
/// Masks tokens, passwords, secrets and keys in a log line before it is written.
/// </summary>
public static partial class SensitiveDataRedactor
{
    private const string Mask = "***";

    /// <summary>"Bearer abc…" in a header or message.</summary>
    [GeneratedRegex(@"(?i)\bBearer\s+[A-Za-z0-9\-._~+/]+=*")]
    private static partial Regex BearerPattern();

    /// <summary>key=value, key: value and "key": "value" pairs whose key names a secret.</summary>
    [GeneratedRegex(@"(?i)(""?\b[a-z_]*(?:token|password|passwd|secret|ticket|private_?key|api_?key|credential|signature)[a-z_]*""?\s*[:=]\s*""?)([^""\s,&;}]+)")]
    private static partial Regex KeyValuePattern();

    /// <summary>A PEM private key block.</summary>
    [GeneratedRegex(@"-----BEGIN [A-Z ]*PRIVATE KEY-----[\s\S]*?-----END [A-Z ]*PRIVATE KEY-----")]
    private static partial Regex PemPattern();

    public static string Redact(string message)
    {
        // Null or empty messages are returned unchanged.
        if (string.IsNullOrEmpty(message))
        {
            return message;
        }

        // The PEM block goes first so it is masked whole before the other patterns touch its
        // lines.
        var redacted = PemPattern().Replace(message, Mask);
        redacted = BearerPattern().Replace(redacted, "Bearer " + Mask);
        // Group 1 keeps the key, the separator and the opening quote, so only the value is masked.
        // For example, "api_key": "abc" becomes "api_key": "***".
        return KeyValuePattern().Replace(redacted, m => m.Groups[1].Value + Mask);
    }
}
