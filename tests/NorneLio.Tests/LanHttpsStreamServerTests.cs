/*
 * Tests LanHttpsStreamServer with a resolver that returns a file resource only for one stream id
 * and token, and null otherwise. The client pins the server's certificate by comparing the SHA-256
 * of its raw data with CertificateSha256. It then checks a ranged read against the file's bytes
 * and a wrong token.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using NorneLio.Streaming;

namespace NorneLio.Tests;

public class LanHttpsStreamServerTests
{
    [Fact]
    public async Task ARangeReadOverPinnedHttpsEqualsTheFileAndAWrongTokenIsRefused()
    {
        using var dir = new TempDir();
        var file = Path.Combine(dir.Path, "clip.mp4");
        var bytes = RandomNumberGenerator.GetBytes(300_000);
        File.WriteAllBytes(file, bytes);
        await using var server = new LanHttpsStreamServer(
            (id, token) => id == "stream_1" && token == "secret" ? new LanStreamResource(file, bytes.Length, "video/mp4") : null,
            _ => { });
        server.Start();

        using var http = new HttpClient(new SocketsHttpHandler
        {
            SslOptions = { RemoteCertificateValidationCallback = (_, cert, _, _) =>
                cert is not null && Convert.ToHexStringLower(SHA256.HashData(cert.GetRawCertData())) == server.CertificateSha256 },
        });
        var request = new HttpRequestMessage(HttpMethod.Get, $"https://127.0.0.1:{server.Port}/stream/stream_1?token=secret");
        // HTTP ranges include both ends, so 65000 to 200000 is 135001 bytes, which is the slice
        // 65_000..200_001 with its exclusive end.
        request.Headers.Range = new RangeHeaderValue(65_000, 200_000);
        using var response = await http.SendAsync(request);

        Assert.Equal(HttpStatusCode.PartialContent, response.StatusCode);
        Assert.Equal(bytes[65_000..200_001], await response.Content.ReadAsByteArrayAsync());
        // The resolver returns null for the wrong token, and the server answers with 403.
        using var refused = await http.GetAsync($"https://127.0.0.1:{server.Port}/stream/stream_1?token=wrong");
        Assert.Equal(HttpStatusCode.Forbidden, refused.StatusCode);
    }
}
