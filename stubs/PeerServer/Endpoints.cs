// Part of the stand-in for the NorneLio peer server (REST API + signaling relay), for tests and local runs.
using System.Text.Json;
using System.Text.Json.Nodes;

namespace NorneLio.PeerServer;

/// <summary>The REST routes PeerApiClient calls. Replies are {"success": true, "data": ...} or {"success": false, "error": ...}.</summary>
internal static class Endpoints
{
    private static readonly JsonSerializerOptions Json = new() { PropertyNamingPolicy = null };

    private sealed class Call(HttpContext ctx, JsonObject body, State state)
    {
        public JsonObject Body => body;
        public string Id => ctx.Request.RouteValues["id"]?.ToString() ?? "";
        public Session Session => state.Authenticate(ctx);
    }

    public static void Map(WebApplication app, State st)
    {
        void Post(string pattern, Func<Call, object> handler) => app.MapPost(pattern, ctx => RunAsync(ctx, st, handler));
        void Get(string pattern, Func<Call, object> handler) => app.MapGet(pattern, ctx => RunAsync(ctx, st, handler));

        Post("/auth/register", c => st.Register(c.Body));
        Post("/auth/verify-email", c => st.VerifyEmail(c.Body));
        Post("/auth/verify-email/resend", c => st.ResendVerification(c.Body));
        Post("/auth/complete-registration", c => st.CompleteRegistration(c.Body));
        Post("/auth/login", c => st.Login(c.Body));
        Post("/auth/refresh", c => st.Refresh(c.Body));
        Post("/auth/password/request-reset", c => st.RequestPasswordReset(c.Body));
        Post("/auth/password/reset", c => st.ResetPassword(c.Body));

        Post("/ws/tickets", c => st.IssueTicket(c.Session));

        Post("/peer/devices/register", c => st.RegisterDevice(c.Session, c.Body));
        Get("/peer/devices", c => st.ListDevices(c.Session));
        Post("/peer/devices/{id}/reclaim", c => st.ReclaimDevice(c.Session, c.Id, c.Body));
        Post("/peer/devices/{id}/update", c => st.UpdateDevice(c.Session, c.Id, c.Body));
        Post("/peer/devices/{id}/revoke", c => st.RevokeDevice(c.Session, c.Id));

        Get("/peer/trusted-devices", c => st.ListTrusted(c.Session));
        Post("/peer/trusted-devices/{id}/permissions", c => st.SetPermissions(c.Session, c.Id, c.Body));
        Post("/peer/trusted-devices/{id}/remove", c => st.RemoveTrust(c.Session, c.Id));

        Post("/peer/pairings", c => st.CreatePairing(c.Session, c.Body));
        Post("/peer/pairings/join", c => st.JoinByCode(c.Session, c.Body));
        Post("/peer/pairings/{id}/join", c => st.JoinById(c.Session, c.Id, c.Body));
        Post("/peer/pairings/{id}/confirm", c => st.ConfirmPairing(c.Session, c.Id));
        Post("/peer/pairings/{id}/cancel", c => st.CancelPairing(c.Session, c.Id));
        Get("/peer/pairings/{id}", c => st.PairingStatus(c.Session, c.Id));

        Get("/peer/connectivity/turn", c => st.TurnServers(c.Session));
        Get("/peer/protocol/capabilities", _ => new
        {
            protocol_version = 1, min_protocol_version = 1,
            features = new[] { "transfer", "resume", "chunks", "adaptive_chunks", "lan", "webrtc", "turn", "search" },
        });
        Post("/peer/transfers/complete", c => st.CompleteTransfer(c.Session, c.Body));

        app.MapFallback(ctx => WriteAsync(ctx, 404, Error("not_found", "No such route")));
    }

    private static async Task RunAsync(HttpContext ctx, State st, Func<Call, object> handler)
    {
        try
        {
            var call = new Call(ctx, await ReadBodyAsync(ctx), st);
            object result;
            lock (st.Gate) result = handler(call);
            var (status, data) = result is Reply r ? (r.Status, r.Data) : (200, result);
            await WriteAsync(ctx, status, new { success = true, data });
        }
        catch (ApiError e)
        {
            await WriteAsync(ctx, e.Status, Error(e.Code, e.Message));
        }
    }

    private static async Task<JsonObject> ReadBodyAsync(HttpContext ctx)
    {
        if (!HttpMethods.IsPost(ctx.Request.Method)) return [];
        using var reader = new StreamReader(ctx.Request.Body);
        var text = await reader.ReadToEndAsync(ctx.RequestAborted);
        if (string.IsNullOrWhiteSpace(text)) return [];
        try
        {
            return JsonNode.Parse(text) as JsonObject ?? throw new ApiError(400, "invalid_request", "The body must be a JSON object");
        }
        catch (JsonException)
        {
            throw new ApiError(400, "invalid_request", "The body is not valid JSON");
        }
    }

    private static object Error(string code, string message) => new { success = false, error = new { code, message } };

    private static async Task WriteAsync(HttpContext ctx, int status, object body)
    {
        ctx.Response.StatusCode = status;
        ctx.Response.ContentType = "application/json; charset=utf-8";
        await ctx.Response.WriteAsync(JsonSerializer.Serialize(body, Json), ctx.RequestAborted);
    }
}
