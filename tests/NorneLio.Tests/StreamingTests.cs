/*
 * Runs media streaming end to end between two paired test devices, and also runs a bare pair of
 * WebRTC transports in-process. The first test serves a random file from a personal cloud root,
 * checks that streaming is refused until the host grants the stream permission, and then reads
 * byte ranges. The second test checks that a binary payload starting with '{' stays binary on the
 * data channel. The third test asks the host over signaling for an HTTP stream, pins the
 * certificate hash from the reply, and fetches a range over HTTPS.
 */
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using NorneLio.Core.Abstractions;
using NorneLio.Core.Models;
using NorneLio.PeerServer;
using NorneLio.Streaming;

namespace NorneLio.Tests;

public class StreamingTests(PeerServerFixture fixture) : IClassFixture<PeerServerFixture>
{
    private PeerServerHost Server => fixture.Server;

    [Fact]
    public async Task AStreamReadsRangesAcrossFragmentsAndIsDeniedWithoutCanStream()
    {
        var (host, viewer) = await Accounts.PairedAsync(Server);
        await using var _host = host;
        await using var _viewer = viewer;
        // The root is registered on the host device, and it is the viewer that reads from it.
        var root = host.Get<IPersonalCloudManager>().AddRoot(host.Storage.Sub("Media"), "Media");
        var bytes = RandomNumberGenerator.GetBytes(100_000);
        File.WriteAllBytes(Path.Combine(root.LocalPath, "clip.mp4"), bytes);
        var streaming = viewer.Get<IPeerStreamingService>();

        // Browse alone is granted first, so the open below must fail with an IOException that
        // mentions the permission.
        await host.GrantAsync(viewer, browse: true);
        var denied = await Assert.ThrowsAsync<IOException>(() => streaming.OpenStreamAsync(host.UserId, host.DeviceId, root.RootId, "clip.mp4"));
        Assert.Contains("Permission denied", denied.Message);

        await host.GrantAsync(viewer, stream: true);
        await Task.Delay(5100); // the host keeps trusted-device permissions for five seconds
        await using var stream = await streaming.OpenStreamAsync(host.UserId, host.DeviceId, root.RootId, "clip.mp4");

        Assert.Equal((100_000L, "video/mp4"), (stream.TotalSize, stream.MimeType));
        // The range is start 1,000 and length 4,000, so it must equal the slice [1_000..5_000).
        Assert.Equal(bytes[1_000..5_000], await stream.ReadRangeAsync(1_000, 4_000));
        // Start 50,000 with length 50,000 reaches exactly the end of the 100,000-byte file.
        Assert.Equal(bytes[50_000..], await stream.ReadRangeAsync(50_000, 50_000));
    }

    [Fact]
    public async Task BinaryDataThatBeginsWithABraceArrivesAsBinary()
    {
        await using var offerer = new StreamingWebRtcTransport();
        await using var answerer = new StreamingWebRtcTransport();
        var open = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var received = new TaskCompletionSource<byte[]>(TaskCreationOptions.RunContinuationsAsynchronously);
        offerer.DataChannelOpen += (_, _) => open.TrySetResult();
        answerer.BinaryMessageReceived += (_, data) => received.TrySetResult(data);
        // This completes the offer/answer exchange within one process; the data channel is only
        // usable after DataChannelOpen has fired.
        await offerer.SetRemoteAnswerAsync(await answerer.CreateAnswerAsync(await offerer.CreateOfferAsync([]), []));
        await open.Task.WaitAsync(TimeSpan.FromSeconds(10));

        // This text is valid JSON starting with '{', yet it must arrive through
        // BinaryMessageReceived with its bytes unchanged.
        var json = "{\"title\": \"clip\"}"u8.ToArray(); // a chunk of a JSON file
        await offerer.SendBinaryAsync(json);
        Assert.Equal(json, await received.Task.WaitAsync(TimeSpan.FromSeconds(10)));
    }

    [Fact]
    public async Task OverHttpTheReplyLetsTheViewerReadFromTheLanServer()
    {
        var (host, viewer) = await Accounts.PairedAsync(Server);
        await using var _host = host;
        await using var _viewer = viewer;
        var root = host.Get<IPersonalCloudManager>().AddRoot(host.Storage.Sub("Media"), "Media");
        var bytes = RandomNumberGenerator.GetBytes(80_000);
        File.WriteAllBytes(Path.Combine(root.LocalPath, "song.mp3"), bytes);
        await host.GrantAsync(viewer, browse: true, stream: true);
        var reply = new TaskCompletionSource<JsonElement>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Clone detaches the element from its parent JsonDocument, so the payload stays readable
        // after the handler returns.
        viewer.Signaling.EventReceived += (_, e) => { if (e.Event == "fs_stream_open_result") reply.TrySetResult(e.Payload.Clone()); };

        await viewer.Signaling.SendAsync("fs_stream_open", new
        {
            target_user_id = host.UserId, target_device_id = host.DeviceId, request_id = "req_http",
            root_id = root.RootId, path = "song.mp3", transport = StreamingTransport.Http,
        });
        var result = await reply.Task.WaitAsync(TimeSpan.FromSeconds(20));

        Assert.True(result.GetProperty("ok").GetBoolean());
        Assert.Equal("http", result.GetProperty("transport").GetString());
        var certificate = result.GetProperty("http_certificate_sha256").GetString();
        // The callback ignores the chain and accepts only a certificate whose SHA-256, as
        // lowercase hex, equals http_certificate_sha256 from the reply.
        using var http = new HttpClient(new SocketsHttpHandler
        {
            SslOptions = { RemoteCertificateValidationCallback = (_, cert, _, _) =>
                cert is not null && Convert.ToHexStringLower(SHA256.HashData(cert.GetRawCertData())) == certificate },
        });
        var request = new HttpRequestMessage(HttpMethod.Get,
            $"https://127.0.0.1:{result.GetProperty("http_port").GetInt32()}/stream/{result.GetProperty("connect_id").GetString()}?token={result.GetProperty("http_token").GetString()}");
        // An HTTP Range end is inclusive, so 10,000–29,999 is 20,000 bytes, matching the exclusive
        // slice [10_000..30_000).
        request.Headers.Range = new RangeHeaderValue(10_000, 29_999);
        using var response = await http.SendAsync(request);
        Assert.Equal(bytes[10_000..30_000], await response.Content.ReadAsByteArrayAsync());
    }
}
