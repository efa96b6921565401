// Part of the stand-in for the NorneLio peer server (REST API + signaling relay), for tests and local runs.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace NorneLio.PeerServer;

/// <summary>A failure answered as {"success": false, "error": {"code", "message"}} with this HTTP status.</summary>
internal sealed class ApiError(int status, string code, string message) : Exception(message)
{
    public int Status => status;
    public string Code => code;
}

/// <summary>A success reply with a status other than 200.</summary>
internal sealed record Reply(int Status, object Data);

internal sealed class Account
{
    public required long Id;
    public required string Email;
    public required byte[] Salt, Hash;
    public string DisplayName = "";
    public string? Username, VerifyCode, ResetToken;
    public bool Verified;
    public DateTimeOffset ResetExpires;
}

internal sealed class Device
{
    public required string Id;
    public long UserId;
    public string InstallationId = "", Name = "", Platform = "", Model = "", AppVersion = "", KeyAlgorithm = "", KeyFingerprint = "";
    public int ProtocolVersion = 1;
    public JsonNode Capabilities = new JsonObject();
    public DateTimeOffset CreatedAt, LastSeenAt;
    public DateTimeOffset? RevokedAt;
}

/// <summary>One sign-in; survives refresh-token rotation and remembers which device it runs on.</summary>
internal sealed class Session
{
    public long UserId;
    public string InstallationId = "";
    public string? DeviceId;
    public DateTimeOffset RefreshExpires;
}

/// <summary>The account GranterUserId trusts DeviceId, granting it these rights.</summary>
internal sealed record Trust(long GranterUserId, string DeviceId)
{
    public Dictionary<string, bool> Rights { get; } = State.RightNames.ToDictionary(n => n, _ => false);
}

internal sealed class Pairing
{
    public required string Id, Method, Secret, Code, InitiatorDeviceId;
    public string? TargetDeviceId;
    public string State = "pending";
    public DateTimeOffset CreatedAt, ExpiresAt;
    public DateTimeOffset? JoinedAt, ConfirmedAt;
    public bool InitiatorConfirmed, TargetConfirmed;
}

/// <summary>
/// All server state. The REST handlers run under <see cref="Gate"/> (taken by Endpoints);
/// the methods the relay calls take it themselves.
/// </summary>
internal sealed partial class State(PeerServerOptions options)
{
    public static readonly string[] RightNames =
        ["can_auto_receive", "can_browse", "can_backup", "can_sync", "can_clipboard", "can_stream", "can_remote_manage", "can_upload"];

    private static readonly TimeSpan RefreshLifetime = TimeSpan.FromDays(30), TicketLifetime = TimeSpan.FromSeconds(60),
        PairingLifetime = TimeSpan.FromMinutes(10), ResetLifetime = TimeSpan.FromMinutes(30);

    public object Gate { get; } = new();
    private readonly Dictionary<long, Account> _accounts = [];
    private readonly Dictionary<string, Device> _devices = [];
    private readonly Dictionary<string, (Session Session, DateTimeOffset Expires)> _access = [];
    private readonly Dictionary<string, Session> _refresh = [];
    private readonly Dictionary<string, (long UserId, DateTimeOffset Expires)> _tickets = [];
    private readonly Dictionary<string, Pairing> _pairings = [];
    private readonly List<Trust> _trust = [];
    private readonly List<OutboxMail> _outbox = [];
    private readonly List<CompletedTransfer> _transfers = [];
    private long _lastUserId = 1000;

    public Func<string, bool> IsOnline { get; set; } = _ => false;
    public Action<string>? DeviceRevoked { get; set; }
    private static DateTimeOffset Now => DateTimeOffset.UtcNow;
    public IReadOnlyList<OutboxMail> OutboxSnapshot() { lock (Gate) return _outbox.ToArray(); }
    public IReadOnlyList<CompletedTransfer> TransfersSnapshot() { lock (Gate) return _transfers.ToArray(); }

    // ---- Accounts (REST handlers: called with Gate held) ----------------------------------------

    public object Register(JsonObject b)
    {
        var email = Email(b);
        var password = Password(b, "password");
        if (FindAccount(email) is { } existing)
            throw existing.Username is null
                ? new ApiError(409, "identity_taken", "An account with this e-mail is already waiting to be completed")
                : new ApiError(409, "email_taken", "An account with this e-mail already exists");
        var salt = RandomNumberGenerator.GetBytes(16);
        var account = new Account
        {
            Id = ++_lastUserId, Email = email, DisplayName = Opt(b, "display_name")?.Trim() ?? "", Salt = salt, Hash = HashPassword(salt, password),
        };
        _accounts[account.Id] = account;
        MailVerificationCode(account);
        return new Reply(201, new { user = UserJson(account), verification_required = true, verification = new { channel = "email", sent_to = email } });
    }

    public object VerifyEmail(JsonObject b)
    {
        var account = FindAccount(Email(b));
        var code = Str(b, "code");
        if (account is { Verified: true }) return new { verified = true };
        if (account?.VerifyCode is null || !FixedEquals(account.VerifyCode, code))
            throw new ApiError(400, "invalid_code", "The verification code is not valid");
        (account.Verified, account.VerifyCode) = (true, null);
        return new { verified = true };
    }

    public object ResendVerification(JsonObject b)
    {
        var account = FindAccount(Email(b)) ?? throw NotFound("account");
        if (account.Verified) throw new ApiError(409, "already_verified", "This e-mail is already verified");
        MailVerificationCode(account);
        return new { sent = true };
    }

    public object CompleteRegistration(JsonObject b)
    {
        var account = CheckCredentials(b);
        var username = Str(b, "username").TrimStart('@').ToLowerInvariant();
        if (!account.Verified) throw new ApiError(403, "email_not_verified", "Verify the e-mail first");
        if (account.Username is not null) throw new ApiError(409, "registration_complete", "Registration is already complete");
        if (!UsernamePattern().IsMatch(username))
            throw new ApiError(400, "invalid_username", "Usernames are 5 to 32 letters, digits or _, starting with a letter");
        if (_accounts.Values.Any(a => a.Username == username)) throw new ApiError(409, "username_taken", "This username is taken");
        account.Username = username;
        return new { auth = NewSession(account, Opt(b, "device_identifier")), user = UserJson(account) };
    }

    public object Login(JsonObject b)
    {
        var account = CheckCredentials(b);
        if (!account.Verified) throw new ApiError(403, "email_not_verified", "Verify the e-mail first");
        if (account.Username is null) throw new ApiError(403, "registration_incomplete", "Choose a username to finish registration");
        return new { auth = NewSession(account, Opt(b, "device_identifier")), user = UserJson(account) };
    }

    public object Refresh(JsonObject b)
    {
        if (!_refresh.Remove(Str(b, "refresh_token"), out var session) || session.RefreshExpires <= Now)
            throw new ApiError(401, "invalid_refresh_token", "The refresh token is not valid");
        return new { auth = Issue(session) };
    }

    public object RequestPasswordReset(JsonObject b)
    {
        if (FindAccount(Email(b)) is { } account)
        {
            account.ResetToken = RandomNumberGenerator.GetString("ABCDEFGHJKLMNPQRSTUVWXYZ23456789", 10);
            account.ResetExpires = Now + ResetLifetime;
            Mail(account.Email, "Reset your NorneLio password", $"Your password reset code is {account.ResetToken}. It expires in 30 minutes.", account.ResetToken);
        }
        return new { sent = true };
    }

    public object ResetPassword(JsonObject b)
    {
        var account = FindAccount(Email(b));
        var token = Str(b, "reset_token").ToUpperInvariant();
        var password = Password(b, "new_password");
        if (account?.ResetToken is null || account.ResetExpires <= Now || !FixedEquals(account.ResetToken, token))
            throw new ApiError(400, "invalid_reset_token", "The reset code is not valid or has expired");
        account.Salt = RandomNumberGenerator.GetBytes(16);
        (account.Hash, account.ResetToken) = (HashPassword(account.Salt, password), null);
        return new { reset = true };
    }

    /// <summary>The session of a valid, unexpired bearer token; 401 otherwise.</summary>
    public Session Authenticate(HttpContext ctx)
    {
        var header = ctx.Request.Headers.Authorization.ToString();
        var token = header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? header[7..].Trim() : "";
        if (!_access.TryGetValue(token, out var grant)) throw new ApiError(401, "unauthorized", "A valid bearer token is required");
        if (grant.Expires > Now) return grant.Session;
        _access.Remove(token);
        throw new ApiError(401, "token_expired", "The access token has expired");
    }

    // ---- Devices -----------------------------------------------------------------------------------

    public object RegisterDevice(Session s, JsonObject b)
    {
        var installation = Str(b, "installation_id");
        var mine = _devices.Values.Where(d => d.UserId == s.UserId && d.InstallationId == installation).ToList();
        var device = mine.FirstOrDefault(d => d.RevokedAt is null);
        if (device is null && mine.Count > 0) throw new ApiError(403, "device_revoked", "This device was revoked; register it under a new identity");
        var created = device is null;
        device ??= new Device { Id = NewId("dev"), UserId = s.UserId, InstallationId = installation, CreatedAt = Now };
        ApplyRegistration(device, b);
        _devices[device.Id] = device;
        s.DeviceId = device.Id;
        return new Reply(created ? 201 : 200, new { device = DeviceJson(device) });
    }

    public object ReclaimDevice(Session s, string id, JsonObject b)
    {
        var installation = Str(b, "installation_id");
        var device = OwnLiveDevice(s, id);
        foreach (var other in _devices.Values.Where(d => d.UserId == s.UserId && d.Id != id && d.InstallationId == installation))
            other.InstallationId = "";
        device.InstallationId = installation;
        ApplyRegistration(device, b);
        s.DeviceId = device.Id;
        return new { device = DeviceJson(device) };
    }

    public object UpdateDevice(Session s, string id, JsonObject b)
    {
        var device = OwnLiveDevice(s, id);
        if (Opt(b, "name") is not null) device.Name = Name(b);
        device.Model = Opt(b, "device_model") ?? device.Model;
        device.AppVersion = Opt(b, "app_version") ?? device.AppVersion;
        device.ProtocolVersion = (int)Num(b, "peer_protocol_version", device.ProtocolVersion);
        return new { device = DeviceJson(device) };
    }

    public object RevokeDevice(Session s, string id)
    {
        var device = _devices.TryGetValue(id, out var d) && d.UserId == s.UserId ? d : throw NotFound("device");
        device.RevokedAt ??= Now;
        _trust.RemoveAll(t => t.DeviceId == id);
        DeviceRevoked?.Invoke(id);
        return new { device = DeviceJson(device) };
    }

    public object ListDevices(Session s) => new { devices = _devices.Values.Where(d => d.UserId == s.UserId).OrderBy(d => d.CreatedAt).Select(DeviceJson).ToArray() };

    // ---- Trust -------------------------------------------------------------------------------------

    public object ListTrusted(Session s) => new { devices = _trust.Where(t => t.GranterUserId == s.UserId).Select(TrustJson).ToArray() };

    public object SetPermissions(Session s, string id, JsonObject b)
    {
        var link = _trust.Find(t => t.GranterUserId == s.UserId && t.DeviceId == id) ?? throw NotFound("trusted device");
        foreach (var right in RightNames)
            if (b[right] is JsonValue v && v.TryGetValue(out bool value)) link.Rights[right] = value;
        return new { device = TrustJson(link) };
    }

    public object RemoveTrust(Session s, string id) =>
        _trust.RemoveAll(t => t.GranterUserId == s.UserId && t.DeviceId == id) > 0 ? new { removed = true } : throw NotFound("trusted device");

    // ---- Pairing -------------------------------------------------------------------------------------

    public object CreatePairing(Session s, JsonObject b)
    {
        var device = CurrentDevice(s);
        string code;
        do code = RandomNumberGenerator.GetString("0123456789", 6);
        while (_pairings.Values.Any(p => p.Code == code && Expire(p) is "pending" or "joined"));
        var pairing = new Pairing
        {
            Id = NewId("pair"), Method = Opt(b, "method") ?? "code", Secret = Token(), Code = code,
            InitiatorDeviceId = device.Id, CreatedAt = Now, ExpiresAt = Now + PairingLifetime,
        };
        _pairings[pairing.Id] = pairing;
        return new Reply(201, new
        {
            pairing = PairingJson(pairing, initiatorView: true), pairing_secret = pairing.Secret, short_code = code,
            expires_in = (int)PairingLifetime.TotalSeconds,
        });
    }

    public object JoinByCode(Session s, JsonObject b)
    {
        var code = Str(b, "code").Replace(" ", "").Replace("-", "");
        return Join(s, _pairings.Values.FirstOrDefault(p => p.Code == code && Expire(p) == "pending")
            ?? throw new ApiError(404, "pairing_not_found", "No open pairing has this code"));
    }

    public object JoinById(Session s, string id, JsonObject b)
    {
        var secret = Str(b, "secret");
        var pairing = _pairings.GetValueOrDefault(id) ?? throw new ApiError(404, "pairing_not_found", "No such pairing");
        return FixedEquals(pairing.Secret, secret) ? Join(s, pairing) : throw new ApiError(403, "invalid_pairing_secret", "The pairing secret does not match");
    }

    private object Join(Session s, Pairing pairing)
    {
        var device = CurrentDevice(s);
        if (Expire(pairing) != "pending") throw new ApiError(409, "pairing_not_joinable", $"The pairing is {pairing.State}");
        if (device.Id == pairing.InitiatorDeviceId) throw new ApiError(400, "cannot_join_own_pairing", "A device cannot join its own pairing");
        (pairing.TargetDeviceId, pairing.State, pairing.JoinedAt) = (device.Id, "joined", Now);
        return new { pairing = PairingJson(pairing, initiatorView: false) };
    }

    public object ConfirmPairing(Session s, string id)
    {
        var (pairing, initiator) = Participant(s, id);
        if (Expire(pairing) != "joined") throw new ApiError(409, "pairing_not_confirmable", $"The pairing is {pairing.State} and cannot be confirmed");
        if (initiator) pairing.InitiatorConfirmed = true;
        else pairing.TargetConfirmed = true;
        if (pairing.InitiatorConfirmed && pairing.TargetConfirmed)
        {
            (pairing.State, pairing.ConfirmedAt) = ("confirmed", Now);
            var (one, two) = (_devices[pairing.InitiatorDeviceId], _devices[pairing.TargetDeviceId!]);
            AddTrust(one.UserId, two.Id);
            AddTrust(two.UserId, one.Id);
        }
        return new { pairing = PairingJson(pairing, initiator) };
    }

    public object CancelPairing(Session s, string id)
    {
        var (pairing, initiator) = Participant(s, id);
        if (Expire(pairing) == "confirmed") throw new ApiError(409, "pairing_not_cancellable", "The pairing is already confirmed");
        if (pairing.State is "pending" or "joined") pairing.State = "cancelled";
        return new { pairing = PairingJson(pairing, initiator) };
    }

    public object PairingStatus(Session s, string id)
    {
        var (pairing, initiator) = Participant(s, id);
        Expire(pairing);
        return new { pairing = PairingJson(pairing, initiator) };
    }

    // ---- Tickets, transfers, TURN ------------------------------------------------------------------------

    public object IssueTicket(Session s)
    {
        foreach (var stale in _tickets.Where(t => t.Value.Expires <= Now).Select(t => t.Key).ToList()) _tickets.Remove(stale);
        var (ticket, expires) = (Token(), Now + TicketLifetime);
        _tickets[ticket] = (s.UserId, expires);
        return new { websocket_ticket = new { ticket, expires_at = Iso(expires), expires_in = (int)TicketLifetime.TotalSeconds } };
    }

    public object TurnServers(Session _) =>
        new { ice_servers = options.TurnServers.Select(t => new { urls = t.Urls, username = t.Username, credential = t.Credential }).ToArray() };

    public object CompleteTransfer(Session s, JsonObject b)
    {
        _transfers.Add(new CompletedTransfer(s.UserId, FindCurrentDevice(s)?.Id, Str(b, "recipient_device_id"),
            (int)Num(b, "file_count", 0), Num(b, "total_size_bytes", 0), Opt(b, "selected_transport"), Now));
        return new { recorded = true };
    }

    // ---- Relay support (these take Gate themselves) --------------------------------------------------

    /// <summary>Uses up a relay ticket; the user it was issued to, or null if missing, used or expired.</summary>
    public long? ConsumeTicket(string? ticket) { lock (Gate) return ticket is not null && _tickets.Remove(ticket, out var t) && t.Expires > Now ? t.UserId : null; }

    /// <summary>The user's live device with this installation id (or device id).</summary>
    public Device? RelayDevice(long userId, string? header)
    {
        if (string.IsNullOrWhiteSpace(header)) return null;
        lock (Gate)
        {
            var live = _devices.Values.Where(d => d.UserId == userId && d.RevokedAt is null).ToList();
            var device = live.FirstOrDefault(d => d.InstallationId == header) ?? live.FirstOrDefault(d => d.Id == header);
            if (device is not null) device.LastSeenAt = Now;
            return device;
        }
    }

    /// <summary>Whether the sender may message the live target device (same account, or a trust link either way).</summary>
    public bool Reachable(Device from, string targetId)
    {
        lock (Gate)
            return from.RevokedAt is null && _devices.TryGetValue(targetId, out var to) && to.RevokedAt is null && (to.UserId == from.UserId
                || _trust.Any(t => (t.GranterUserId == from.UserId && t.DeviceId == to.Id) || (t.GranterUserId == to.UserId && t.DeviceId == from.Id)));
    }

    /// <summary>The live devices the account trusts.</summary>
    public List<Device> TrustedBy(long userId)
    {
        lock (Gate)
            return _trust.Where(t => t.GranterUserId == userId).Select(t => _devices[t.DeviceId]).Where(d => d.RevokedAt is null).ToList();
    }

    // ---- Helpers (call with the lock held where they touch state) ---------------------------------

    private Account? FindAccount(string email) => _accounts.Values.FirstOrDefault(a => a.Email == email);

    private Account CheckCredentials(JsonObject b)
    {
        var (account, password) = (FindAccount(Email(b)), Str(b, "password", trim: false));
        if (account is null || !CryptographicOperations.FixedTimeEquals(account.Hash, HashPassword(account.Salt, password)))
            throw new ApiError(401, "invalid_credentials", "Wrong e-mail or password");
        return account;
    }

    private void MailVerificationCode(Account account)
    {
        account.VerifyCode = RandomNumberGenerator.GetString("0123456789", 6);
        Mail(account.Email, "Verify your NorneLio e-mail", $"Your verification code is {account.VerifyCode}.", account.VerifyCode);
    }

    private void Mail(string to, string subject, string body, string code)
    {
        _outbox.Add(new OutboxMail(to, subject, body, code));
        Console.WriteLine($"[peer-server mail] to {to}: {subject} -- {body}"); // the stand-in's "mail server"
    }

    private object NewSession(Account account, string? installationId)
    {
        var session = new Session { UserId = account.Id, InstallationId = installationId ?? "" };
        session.DeviceId = FindCurrentDevice(session)?.Id;
        return Issue(session);
    }

    private object Issue(Session session)
    {
        var (access, refresh, accessExpires) = (Token(), Token(), Now + options.AccessTokenLifetime);
        session.RefreshExpires = Now + RefreshLifetime;
        _access[access] = (session, accessExpires);
        _refresh[refresh] = session;
        return new
        {
            access_token = access, refresh_token = refresh, token_type = "Bearer", access_expires_at = Iso(accessExpires),
            refresh_expires_at = Iso(session.RefreshExpires), expires_in = (long)options.AccessTokenLifetime.TotalSeconds,
        };
    }

    private Device? FindCurrentDevice(Session s)
    {
        if (s.DeviceId is { } id && _devices.TryGetValue(id, out var d) && d.RevokedAt is null) return d;
        return s.InstallationId.Length == 0 ? null
            : _devices.Values.FirstOrDefault(x => x.UserId == s.UserId && x.RevokedAt is null && x.InstallationId == s.InstallationId);
    }

    private Device CurrentDevice(Session s) => FindCurrentDevice(s) ?? throw new ApiError(409, "device_not_registered", "Register this device first");

    private Device OwnLiveDevice(Session s, string id)
    {
        var device = _devices.TryGetValue(id, out var d) && d.UserId == s.UserId ? d : throw NotFound("device");
        return device.RevokedAt is null ? device : throw new ApiError(403, "device_revoked", "This device was revoked");
    }

    private void ApplyRegistration(Device d, JsonObject b)
    {
        byte[] der;
        try { der = Convert.FromBase64String(Str(b, "public_key")); }
        catch (FormatException) { throw new ApiError(400, "invalid_public_key", "public_key must be base64"); }
        d.Name = Name(b);
        d.Platform = Opt(b, "platform") ?? d.Platform;
        d.Model = Opt(b, "device_model") ?? d.Model;
        d.AppVersion = Opt(b, "app_version") ?? d.AppVersion;
        d.ProtocolVersion = (int)Num(b, "peer_protocol_version", d.ProtocolVersion);
        d.KeyAlgorithm = Opt(b, "public_key_algorithm") ?? "";
        d.KeyFingerprint = Convert.ToHexStringLower(SHA256.HashData(der));
        d.Capabilities = b["capabilities"] is JsonObject caps ? caps.DeepClone() : new JsonObject();
        d.LastSeenAt = Now;
    }

    /// <summary>Which side the caller is on: its current device first, else the account owning one side.</summary>
    private (Pairing Pairing, bool Initiator) Participant(Session s, string id)
    {
        var pairing = _pairings.GetValueOrDefault(id) ?? throw new ApiError(404, "pairing_not_found", "No such pairing");
        var device = FindCurrentDevice(s);
        if (device?.Id == pairing.InitiatorDeviceId) return (pairing, true);
        if (device is not null && device.Id == pairing.TargetDeviceId) return (pairing, false);
        if (_devices[pairing.InitiatorDeviceId].UserId == s.UserId) return (pairing, true);
        if (pairing.TargetDeviceId is { } t && _devices[t].UserId == s.UserId) return (pairing, false);
        throw new ApiError(404, "pairing_not_found", "No such pairing");
    }

    private static string Expire(Pairing p) => p.State = p.State is "pending" or "joined" && p.ExpiresAt <= Now ? "expired" : p.State;

    private void AddTrust(long granter, string deviceId)
    {
        if (!_trust.Any(t => t.GranterUserId == granter && t.DeviceId == deviceId))
            _trust.Add(new Trust(granter, deviceId));
    }

    private JsonObject DeviceJson(Device d)
    {
        var state = d.RevokedAt is not null ? "revoked" : IsOnline(d.Id) ? "online" : "offline";
        return new JsonObject
        {
            ["device_id"] = d.Id, ["name"] = d.Name, ["platform"] = d.Platform, ["model"] = d.Model,
            ["status"] = state, ["state"] = state, ["app_version"] = d.AppVersion, ["protocol_version"] = d.ProtocolVersion,
            ["last_seen_at"] = Iso(d.LastSeenAt), ["created_at"] = Iso(d.CreatedAt),
            ["revoked_at"] = d.RevokedAt is { } r ? Iso(r) : null, ["revoked"] = d.RevokedAt is not null,
            ["key_algorithm"] = d.KeyAlgorithm, ["key_fingerprint"] = d.KeyFingerprint,
            ["capabilities"] = d.Capabilities.DeepClone(),
        };
    }

    private JsonObject TrustJson(Trust t)
    {
        var json = DeviceJson(_devices[t.DeviceId]);
        (json["target_user_id"], json["trusted"], json["trust_state"]) = (_devices[t.DeviceId].UserId, true, "trusted");
        foreach (var (right, value) in t.Rights) json[right] = value;
        return json;
    }

    private JsonObject PairingJson(Pairing p, bool initiatorView)
    {
        var otherId = initiatorView ? p.TargetDeviceId : p.InitiatorDeviceId;
        var other = otherId is null ? null : _devices.GetValueOrDefault(otherId);
        return new JsonObject
        {
            ["pairing_id"] = p.Id, ["method"] = p.Method, ["state"] = p.State,
            ["initiator_device_id"] = p.InitiatorDeviceId, ["target_device_id"] = p.TargetDeviceId,
            ["created_at"] = Iso(p.CreatedAt), ["expires_at"] = Iso(p.ExpiresAt),
            ["joined_at"] = p.JoinedAt is { } j ? Iso(j) : null, ["confirmed_at"] = p.ConfirmedAt is { } c ? Iso(c) : null,
            ["counterpart_device"] = other is null ? null : new JsonObject
            {
                ["device_id"] = other.Id, ["name"] = other.Name, ["platform"] = other.Platform,
                ["key_algorithm"] = other.KeyAlgorithm, ["key_fingerprint"] = other.KeyFingerprint,
            },
        };
    }

    private static object UserJson(Account a) => new { user_id = a.Id, email = a.Email, username = a.Username, display_name = a.DisplayName };
    private static ApiError NotFound(string what) => new(404, "not_found", $"No such {what}");

    private static string Str(JsonObject b, string name, bool trim = true) => Opt(b, name) is { } s && !string.IsNullOrWhiteSpace(s)
        ? (trim ? s.Trim() : s) : throw new ApiError(400, "invalid_request", $"{name} is required");
    private static string? Opt(JsonObject b, string name) => b[name] is JsonValue v && v.TryGetValue(out string? s) ? s : null;
    private static long Num(JsonObject b, string name, long fallback) => b[name] is JsonValue v && v.TryGetValue(out long n) ? n : fallback;

    private static string Email(JsonObject b) => Str(b, "email").ToLowerInvariant() is var e && e.Length <= 254 && e.IndexOf('@') > 0 && e.IndexOf('@') < e.Length - 1
        ? e : throw new ApiError(400, "invalid_email", "The e-mail address is not valid");
    private static string Password(JsonObject b, string name) => Str(b, name, trim: false) is { Length: >= 8 } p
        ? p : throw new ApiError(400, "weak_password", "Passwords need at least 8 characters");
    private static string Name(JsonObject b) => Str(b, "name") is { Length: <= 128 } n
        ? n : throw new ApiError(400, "invalid_name", "Device names are 1 to 128 characters");

    private static byte[] HashPassword(byte[] salt, string password) => SHA256.HashData([.. salt, .. Encoding.UTF8.GetBytes(password)]);
    private static bool FixedEquals(string a, string b) => CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(a), Encoding.UTF8.GetBytes(b));
    private static string Token() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    private static string NewId(string prefix) => $"{prefix}_{Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(12))}";
    private static string Iso(DateTimeOffset t) => t.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", System.Globalization.CultureInfo.InvariantCulture);

    [GeneratedRegex("^[a-z][a-z0-9_]{4,31}$")]
    private static partial Regex UsernamePattern();
}
