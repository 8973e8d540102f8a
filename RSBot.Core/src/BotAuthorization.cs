/*
 * Runs the client side of bot licensing against a remote authorization API. A password login or a
 * remembered session yields an access token; StartSessionAsync then opens a bot session that
 * returns a lease, a signed capability set and an encrypted pack key, and a timer heartbeat keeps
 * the lease and capabilities fresh. Each proof is signed with a persisted per-user ECDSA P-256
 * device key, and all shared state lives in static fields guarded by the Sync lock. Initialize
 * must run first because it sets the base URL that PostAsync prepends, and losing authorization
 * stops the running bot.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace RSBot.Core;

public static partial class BotAuthorization
{
    /// <summary>
    /// Build identifier mixed into every signed message and into the pack-key context;
    /// VerifyCapability rejects tokens issued for any other value.
    /// </summary>
    public const string BuildId = "R5-vip-v5.1-r2";
    private const string ProductionApiBase = "https://api.authserver.example/api";
    /// <summary>
    /// Host name that the connect callback pins to ProductionServerIp instead of resolving it
    /// through DNS.
    /// </summary>
    private const string ProductionHost = "api.authserver.example";
    private const string ProductionServerIp = "203.0.113.10";
    /// <summary>
    /// Name of the persisted CNG key that OpenDeviceKey opens or creates; renaming it makes the
    /// client generate a new device identity.
    /// </summary>
    private const string DeviceKeyName = "TELNETRA-rensaLio-Device-P256-v1";
    /// <summary>
    /// SubjectPublicKeyInfo that VerifyCapability checks token signatures against; only tokens
    /// signed by the matching private key are accepted.
    /// </summary>
    private const string CapabilityPublicKey = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAE3hJtmt0jDZfDlQCB9LPDdAMxCfT3DT0Zglyvmji5JpXftiFYtYdxlD4iS0tfiX6+iXUUEgp03jj9i7mt+1itrA==";
    /// <summary>
    /// Named mutex in the Local namespace, so session restores are serialized across bot processes
    /// of the same logon session.
    /// </summary>
    private const string RefreshMutexName = "Local\\TELNETRA-rensaLio-Refresh-v1";
    /// <summary>
    /// Single lock for every mutable static below; properties and methods read or write them only
    /// while holding it.
    /// </summary>
    private static readonly object Sync = new();
    private static string _apiBase;
    private static string _accessToken;
    private static string _leaseToken;
    private static string _username;
    /// <summary>
    /// Starts non-empty so LastError has text before any successful contact; success paths reset it
    /// to empty.
    /// </summary>
    private static string _lastError = "Chưa đăng nhập xác thực rensaLio.";
    private static DateTime _lastSuccessfulContactUtc;
    /// <summary>
    /// Stopwatch timestamp of the last accepted session start or heartbeat; it is monotonic, so
    /// changing the wall clock neither extends nor shortens the grace window.
    /// </summary>
    private static long _lastSuccessfulContactTimestamp;
    /// <summary>
    /// Offline allowance used until a session response supplies GraceSeconds, which is floored at
    /// 60 seconds.
    /// </summary>
    private static TimeSpan _gracePeriod = TimeSpan.FromMinutes(15);
    private static Timer _heartbeatTimer;
    /// <summary>
    /// Shared for the process lifetime with a 12-second timeout; a timeout surfaces as
    /// TaskCanceledException, which callers map to a network failure.
    /// </summary>
    private static readonly HttpClient Http = CreateProductionHttpClient(TimeSpan.FromSeconds(12));
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };
    /// <summary>
    /// A 0 or 1 flag flipped with Interlocked, so overlapping timer ticks skip instead of running
    /// two heartbeats at once.
    /// </summary>
    private static int _heartbeatBusy;
    private static bool _revoked;
    private static bool _isVip;
    private static Guid _sessionId;
    private static Guid _deviceId;
    /// <summary>
    /// Last counter the server acknowledged; each heartbeat signs this value plus one and stores it
    /// only after success.
    /// </summary>
    private static long _heartbeatCounter;
    /// <summary>
    /// Replaced wholesale on each verified grant and cleared on revoke; ordinal comparison makes
    /// permission names case-sensitive.
    /// </summary>
    private static HashSet<string> _capabilities = new(StringComparer.Ordinal);
    private static long _capabilityReceivedTimestamp;
    private static TimeSpan _capabilityLifetime;
    /// <summary>
    /// A 32-byte AES key waiting for TakePackKey; it is zeroed when a newer session replaces it.
    /// </summary>
    private static byte[] _pendingPackKey;
    private static string _packSha256;
    private static int _packKeyVersion;

    /// <summary>
    /// True only while one of the two VIP permissions is currently granted, so the result follows
    /// capability expiry and revocation.
    /// </summary>
    public static bool IsVip => HasCapability("vip.auto_chat_all") || HasCapability("vip.mall");

    /// <summary>
    /// Builds a client that ignores system proxies and overrides only the TCP connect step.
    /// </summary>
    public static HttpClient CreateProductionHttpClient(TimeSpan timeout)
    {
        var handler = new SocketsHttpHandler
        {
            UseProxy = false,
            ConnectCallback = async (context, cancellationToken) =>
            {
                EndPoint endPoint = context.DnsEndPoint;
                // Only the production host is redirected to the fixed address. The request keeps
                // its host name, so TLS validation still runs against that name; every other host
                // is connected through normal name resolution.
                if (string.Equals(context.DnsEndPoint.Host, ProductionHost, StringComparison.OrdinalIgnoreCase))
                    endPoint = new IPEndPoint(IPAddress.Parse(ProductionServerIp), context.DnsEndPoint.Port);

                // The Stream/Tcp constructor without an address family creates a dual-mode socket,
                // so both IPv4 and IPv6 endpoints can connect.
                var socket = new Socket(SocketType.Stream, ProtocolType.Tcp);
                try
                {
                    await socket.ConnectAsync(endPoint, cancellationToken).ConfigureAwait(false);
                    // The stream owns the socket, so disposing the connection closes it; on a
                    // connect failure the catch disposes the socket itself before rethrowing.
                    return new NetworkStream(socket, ownsSocket: true);
                }
                catch
                {
                    socket.Dispose();
                    throw;
                }
            }
        };

        return new HttpClient(handler)
        {
            Timeout = timeout
        };
    }

    public static bool IsAuthorized
    {
        get
        {
            // Authorized means not revoked, holding a lease, and within the grace period of the
            // last success. With a 900-second grace, heartbeats failing for 14 minutes still count
            // as authorized, but 16 minutes do not.
            lock (Sync)
                return !_revoked &&
                       !string.IsNullOrWhiteSpace(_leaseToken) &&
                       Stopwatch.GetElapsedTime(_lastSuccessfulContactTimestamp) <= _gracePeriod;
        }
    }

    public static string LastError
    {
        get
        {
            lock (Sync)
                return _lastError;
        }
    }

    public static string Username
    {
        get
        {
            lock (Sync)
                return _username;
        }
    }

    /// <summary>
    /// All three checks must pass: IsAuthorized, a grant younger than its signed lifetime as
    /// measured from local receipt, and an exact match on the permission string. Calling
    /// IsAuthorized inside the lock is fine because Monitor locks are reentrant.
    /// </summary>
    public static bool HasCapability(string permission)
    {
        lock (Sync)
            return IsAuthorized &&
                   Stopwatch.GetElapsedTime(_capabilityReceivedTimestamp) < _capabilityLifetime &&
                   _capabilities.Contains(permission);
    }

    /// <summary>
    /// Accepts only an absolute https base, or plain http for a loopback host. Any trailing slash
    /// is trimmed so that endpoint paths beginning with "/" join cleanly; errors are returned and
    /// stored in LastError.
    /// </summary>
    public static bool Initialize(out string error)
    {
        try
        {
            var overrideUrl = Kernel.AuthApiBase ?? ProductionApiBase;
            if (!Uri.TryCreate(overrideUrl, UriKind.Absolute, out var uri) ||
                (uri.Scheme != Uri.UriSchemeHttps && !(uri.Scheme == Uri.UriSchemeHttp && uri.IsLoopback)))
            {
                throw new InvalidDataException("Địa chỉ AuthServer không hợp lệ.");
            }

            _apiBase = overrideUrl.TrimEnd('/');
            // Opened only so a missing key is created, or a key-store error surfaces, now rather
            // than at login; the handle is disposed at once.
            using var deviceKey = OpenDeviceKey();
            error = string.Empty;
            return true;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            lock (Sync)
                _lastError = error;
            return false;
        }
    }

    /// <summary>
    /// Fetches a signed device proof, posts the credentials with it and, on success, records the
    /// access token and device id. With remember set, a returned refresh token is saved and the
    /// file is left untouched if none came back; without remember, any saved session is deleted.
    /// </summary>
    public static async Task<LoginResult> LoginAsync(string username, string password, bool remember)
    {
        try
        {
            var proof = await CreateProofAsync(username).ConfigureAwait(false);
            var response = await PostAsync<AuthResponse>("/auth/login", new Dictionary<string, object>
            {
                ["username"] = username.Trim(),
                ["password"] = password,
                ["challengeId"] = proof.ChallengeId,
                ["nonce"] = proof.Nonce,
                ["publicKey"] = proof.PublicKey,
                ["signature"] = proof.Signature,
                ["deviceName"] = proof.DeviceName,
                ["buildId"] = proof.BuildId
            }, useAccessToken: false).ConfigureAwait(false);

            // A blank body, which PostAsync returns as null, or a missing access token counts as
            // failure even with a 2xx status.
            if (response is not { Success: true } || string.IsNullOrWhiteSpace(response.AccessToken))
                return LoginResult.Fail(response?.Message ?? "Đăng nhập xác thực thất bại.");

            SetAuthenticatedIdentity(response.AccessToken, response.Username, response.DeviceId);
            if (remember && !string.IsNullOrWhiteSpace(response.RefreshToken))
                SaveRememberedSession(response);
            else if (!remember)
                ClearRememberedSession();

            return LoginResult.Ok(response.MustChangePassword, response.Message);
        }
        catch (ApiDeniedException deniedEx)
        {
            // PostAsync raises ApiDeniedException for 401, 403 and 429, and each maps to its own
            // failure kind; every other exception is reported as Unknown.
            return LoginResult.Fail(deniedEx.Message, ToFailureKind(deniedEx.StatusCode));
        }
        catch (Exception ex)
        {
            return LoginResult.Fail("Không kết nối được máy chủ xác thực: " + ex.Message);
        }
    }

    /// <summary>
    /// Runs on a pool thread because a Mutex belongs to the thread that acquired it. Blocking with
    /// GetResult keeps the acquisition, the whole restore and ReleaseMutex on that one thread,
    /// which serializes refresh-token use across processes.
    /// </summary>
    public static Task<LoginResult> TryRestoreSessionAsync(bool forceRefresh = false)
    {
        return Task.Run(() =>
        {
            using var mutex = new Mutex(false, RefreshMutexName);
            var lockHeld = false;
            try
            {
                // Waits up to 30 seconds for another process to finish its refresh before giving
                // up.
                lockHeld = mutex.WaitOne(TimeSpan.FromSeconds(30));
                if (!lockHeld)
                    return LoginResult.Fail("Đang có bot khác làm mới phiên. Hãy thử lại.");

                return RestoreSessionCoreAsync(forceRefresh).GetAwaiter().GetResult();
            }
            catch (AbandonedMutexException)
            {
                // An abandoned mutex is still acquired by this thread, so the restore proceeds and
                // the finally block must release it.
                lockHeld = true;
                return RestoreSessionCoreAsync(forceRefresh).GetAwaiter().GetResult();
            }
            finally
            {
                if (lockHeld)
                    mutex.ReleaseMutex();
            }
        });
    }

    /// <summary>
    /// Restores from the saved file. Unless forceRefresh is set, a cached access token that is
    /// still valid is used without any network call; otherwise the refresh token plus a fresh
    /// device proof obtain a new access token, which is saved again.
    /// </summary>
    private static async Task<LoginResult> RestoreSessionCoreAsync(bool forceRefresh)
    {
        try
        {
            var remembered = LoadRememberedSession();
            // An empty message with the Unknown kind means nothing was saved, not that the server
            // refused.
            if (remembered == null)
                return LoginResult.Fail(string.Empty);

            if (!forceRefresh && IsCachedAccessUsable(remembered))
            {
                SetAuthenticatedIdentity(remembered.AccessToken, remembered.Username, remembered.DeviceId);
                // No server contact happens on this path, so the result flags that the cached
                // token was used.
                return LoginResult.Ok(false, "", usedCachedAccessToken: true);
            }

            var proof = await CreateProofAsync(remembered.Username).ConfigureAwait(false);
            var response = await PostAsync<AuthResponse>("/auth/refresh", new Dictionary<string, object>
            {
                ["username"] = remembered.Username,
                ["refreshToken"] = remembered.RefreshToken,
                ["challengeId"] = proof.ChallengeId,
                ["nonce"] = proof.Nonce,
                ["publicKey"] = proof.PublicKey,
                ["signature"] = proof.Signature,
                ["deviceName"] = proof.DeviceName,
                ["buildId"] = proof.BuildId
            }, useAccessToken: false).ConfigureAwait(false);

            if (response is not { Success: true } || string.IsNullOrWhiteSpace(response.AccessToken))
                return LoginResult.Fail(response?.Message ?? "Phiên ghi nhớ không còn hợp lệ.");

            SetAuthenticatedIdentity(response.AccessToken, response.Username, response.DeviceId);
            // The file is rewritten only when the server returns a refresh token; otherwise the
            // old file stays as it was.
            if (!string.IsNullOrWhiteSpace(response.RefreshToken))
                SaveRememberedSession(response);
            return LoginResult.Ok(response.MustChangePassword, "Đã khôi phục phiên đăng nhập.");
        }
        catch (ApiDeniedException deniedEx)
        {
            return LoginResult.Fail(deniedEx.Message, ToFailureKind(deniedEx.StatusCode));
        }
        catch (CryptographicException)
        {
            // DPAPI raises this when the saved file cannot be unprotected for the current Windows
            // user.
            return LoginResult.Fail("Không đọc được phiên đăng nhập đã lưu trên máy này.", LoginFailureKind.LocalSession);
        }
        catch (IOException)
        {
            return LoginResult.Fail("Không đọc hoặc lưu được phiên đăng nhập trên máy này.", LoginFailureKind.LocalSession);
        }
        catch (UnauthorizedAccessException)
        {
            return LoginResult.Fail("Windows không cho phép truy cập phiên đăng nhập đã lưu.", LoginFailureKind.LocalSession);
        }
        catch (HttpRequestException networkEx)
        {
            return LoginResult.Fail("Không kết nối được máy chủ xác thực: " + networkEx.Message, LoginFailureKind.Network);
        }
        catch (TaskCanceledException)
        {
            return LoginResult.Fail("Máy chủ xác thực phản hồi quá thời gian.", LoginFailureKind.Network);
        }
        catch (Exception ex)
        {
            return LoginResult.Fail("Không khôi phục được phiên đăng nhập: " + ex.Message);
        }
    }

    /// <summary>
    /// Requires the current access token. After success, the saved session is deleted and the
    /// in-memory access token and username are cleared, while the lease and capabilities are left
    /// as they are.
    /// </summary>
    public static async Task<LoginResult> ChangePasswordAsync(string newPassword)
    {
        try
        {
            var response = await PostAsync<SimpleResponse>("/auth/change-password", new Dictionary<string, object>
            {
                ["newPassword"] = newPassword
            }, useAccessToken: true).ConfigureAwait(false);

            if (response is not { Success: true })
                return LoginResult.Fail(response?.Message ?? "Không đổi được mật khẩu.");

            // Runs only after the server confirms, so a failed change keeps the remembered login.
            ClearRememberedSession();
            lock (Sync)
            {
                _accessToken = null;
                _username = null;
            }
            return LoginResult.Ok(false, "");
        }
        catch (Exception ex)
        {
            return LoginResult.Fail(ex is ApiDeniedException denied ? denied.Message : "Không đổi được mật khẩu: " + ex.Message);
        }
    }

    /// <summary>
    /// Opens a bot session with the access token and restarts the heartbeat timer. The pack key is
    /// unwrapped and the capability token verified before any shared field is written, so a failure
    /// in either leaves the previous session state unchanged.
    /// </summary>
    public static async Task<LoginResult> StartSessionAsync()
    {
        try
        {
            // The verifier for the capability root is built into each binary. AuthServer cannot install
            // another key or bypass this trust by replacing its capability response.
            var instanceId = $"{Environment.ProcessId}-{Guid.NewGuid():N}";
            // A fresh ephemeral key per call; the instance id built above pairs the process id
            // with a random GUID, so two sessions from the same process still differ.
            using var keyAgreement = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
            var clientKeyPublicKey = Convert.ToBase64String(keyAgreement.ExportSubjectPublicKeyInfo());
            var keyRequestNonce = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
            // The newline-joined context ties the instance, build, ephemeral public key and nonce
            // together under one device signature.
            var requestContext = Encoding.UTF8.GetBytes($"{instanceId}\n{BuildId}\n{clientKeyPublicKey}\n{keyRequestNonce}");
            byte[] keyRequestSignature;
            using (var deviceKey = OpenDeviceKey())
            using (var ecdsa = new ECDsaCng(deviceKey))
                keyRequestSignature = ecdsa.SignData(requestContext, HashAlgorithmName.SHA256);
            var response = await PostAsync<LeaseResponse>("/bot/sessions", new Dictionary<string, object>
            {
                ["instanceId"] = instanceId,
                ["buildId"] = BuildId,
                ["clientKeyAgreementPublicKey"] = clientKeyPublicKey,
                ["keyRequestNonce"] = keyRequestNonce,
                ["keyRequestSignature"] = Convert.ToBase64String(keyRequestSignature)
            }, useAccessToken: true).ConfigureAwait(false);

            if (response is not { Authorized: true } || string.IsNullOrWhiteSpace(response.LeaseToken))
                return LoginResult.Fail(response?.Message ?? "Không được cấp quyền chạy bot.");

            // Both steps throw on bad data; the catch below reports that as Network or Unknown.
            var packKey = UnwrapPackKey(response, keyAgreement, keyRequestNonce);
            var capabilityGrant = VerifyCapability(response.CapabilityToken, response.SessionId);
            lock (Sync)
            {
                if (_pendingPackKey is not null)
                    CryptographicOperations.ZeroMemory(_pendingPackKey);

                _pendingPackKey = packKey;
                _packSha256 = response.PackKey.PackSha256;
                _packKeyVersion = response.PackKey.KeyVersion;
                _leaseToken = response.LeaseToken;
                _isVip = response.IsVip;
                _sessionId = response.SessionId;
                _heartbeatCounter = 0;
                _capabilities = capabilityGrant.Permissions;
                _capabilityLifetime = capabilityGrant.Lifetime;
                _capabilityReceivedTimestamp = Stopwatch.GetTimestamp();
                _lastSuccessfulContactUtc = DateTime.UtcNow;
                _lastSuccessfulContactTimestamp = Stopwatch.GetTimestamp();
                // The server can lower the grace period only to 60 seconds: a GraceSeconds of 30
                // becomes 60, and a missing field keeps the 900 default from LeaseResponse.
                _gracePeriod = TimeSpan.FromSeconds(Math.Max(60, response.GraceSeconds));
                _revoked = false;
                _lastError = string.Empty;
            }

            // The heartbeat interval is floored the same way: 10 becomes 15 seconds, and a missing
            // value defaults to 60.
            var interval = Math.Max(15, response.HeartbeatSeconds);
            // Disposing the old timer first keeps two timers from heartbeating one lease. The
            // callback discards the task because HeartbeatAsync handles its own errors.
            _heartbeatTimer?.Dispose();
            _heartbeatTimer = new Timer(
                _ => _ = HeartbeatAsync(),
                null,
                TimeSpan.FromSeconds(interval),
                TimeSpan.FromSeconds(interval));

            return LoginResult.Ok(false, "");
        }
        catch (Exception ex)
        {
            if (ex is ApiDeniedException deniedEx)
                return LoginResult.Fail(deniedEx.Message, ToFailureKind(deniedEx.StatusCode));

            return LoginResult.Fail("Không tạo được phiên bot: " + ex.Message,
                ex is HttpRequestException or TaskCanceledException ? LoginFailureKind.Network : LoginFailureKind.Unknown);
        }
    }

    /// <summary>
    /// Returns the AES-256 pack key delivered inside AuthServer's E2E ECDH envelope. AuthServer
    /// never returns the raw key or the wrapping secret in plain JSON.
    /// </summary>
    public static byte[] TakePackKey(out string packSha256, out int keyVersion)
    {
        // Hands the key over once. The field is nulled, so a second call throws until the next
        // StartSessionAsync, and the caller then owns the array, including wiping it.
        lock (Sync)
        {
            // Anything other than exactly 32 bytes is refused, including null after an earlier
            // take.
            if (_pendingPackKey is not { Length: 32 })
                throw new InvalidOperationException("AuthServer chưa cấp khóa mở gói dữ liệu.");

            var key = _pendingPackKey;
            _pendingPackKey = null;
            packSha256 = _packSha256;
            keyVersion = _packKeyVersion;
            _packSha256 = null;
            _packKeyVersion = 0;
            return key;
        }
    }

    /// <summary>
    /// Derives the shared secret from the server's ephemeral public key and the client's ECDH
    /// private key, hashed with SHA-256 between the raw request nonce and a context of session,
    /// build, key version and pack hash. That context is also the GCM associated data, so a
    /// ciphertext replayed under another session or pack fails its tag check.
    /// </summary>
    private static byte[] UnwrapPackKey(LeaseResponse response, ECDiffieHellman clientKey, string keyRequestNonce)
    {
        var envelope = response.PackKey ?? throw new InvalidDataException("AuthServer không trả khóa pack.");
        // A SHA-256 hex digest has 64 characters, so any other length, or a key version below 1,
        // is rejected before any cryptography runs.
        if (envelope.KeyVersion < 1 || envelope.PackSha256?.Length != 64)
            throw new InvalidDataException("Thông tin khóa pack không hợp lệ.");

        using var serverKey = ECDiffieHellman.Create();
        var subjectPublicKey = Convert.FromBase64String(envelope.ServerKeyAgreementPublicKey);
        serverKey.ImportSubjectPublicKeyInfo(subjectPublicKey, out var bytesRead);
        // Trailing bytes after the encoded key are treated as malformed rather than ignored.
        if (bytesRead != subjectPublicKey.Length)
            throw new CryptographicException("Khóa ECDH của AuthServer không hợp lệ.");

        var context = Encoding.UTF8.GetBytes(
            $"{response.SessionId:N}\n{BuildId}\n{envelope.KeyVersion}\n{envelope.PackSha256}");
        // SHA-256 output is 32 bytes, exactly the size of an AES-256 key for the AesGcm below.
        var sharedKey = clientKey.DeriveKeyFromHash(
            serverKey.PublicKey,
            HashAlgorithmName.SHA256,
            Convert.FromBase64String(keyRequestNonce),
            context);
        var packKey = new byte[32];
        try
        {
            // Uses a 16-byte tag; a wrong tag, nonce, ciphertext or context makes Decrypt throw,
            // and the catch then wipes the output buffer.
            using var aesGcm = new AesGcm(sharedKey, 16);
            aesGcm.Decrypt(
                Convert.FromBase64String(envelope.Nonce),
                Convert.FromBase64String(envelope.Ciphertext),
                Convert.FromBase64String(envelope.Tag),
                packKey,
                context);
            return packKey;
        }
        catch
        {
            CryptographicOperations.ZeroMemory(packKey);
            throw;
        }
        finally
        {
            // The derived secret is wiped on success and failure alike.
            CryptographicOperations.ZeroMemory(sharedKey);
        }
    }

    /// <summary>
    /// Accepts a token of two base64url parts, a JSON payload and its signature. The payload must
    /// name this session, the logged-in device and this build, and must span 120 to 600 seconds:
    /// issued 1000 and expiring 1300 gives 300 seconds, while 1000 to 1060 is rejected as too
    /// short.
    /// </summary>
    private static CapabilityGrant VerifyCapability(string token, Guid expectedSessionId)
    {
        if (string.IsNullOrWhiteSpace(token))
            throw new CryptographicException("AuthServer không cấp capability token.");
        var parts = token.Split('.');
        if (parts.Length != 2)
            throw new CryptographicException("Capability token không đúng định dạng.");

        var payload = DecodeBase64Url(parts[0]);
        var signature = DecodeBase64Url(parts[1]);
        using var verifier = ECDsa.Create();
        var capabilityKey = Convert.FromBase64String(CapabilityPublicKey);
        verifier.ImportSubjectPublicKeyInfo(capabilityKey, out _);
        // The signature is checked in the default fixed-size r||s format of ECDsa.VerifyData,
        // which is 64 bytes for P-256.
        if (!verifier.VerifyData(payload, signature, HashAlgorithmName.SHA256))
            throw new CryptographicException("Chữ ký capability không hợp lệ.");

        var capability = JsonSerializer.Deserialize<CapabilityPayload>(payload, JsonOptions)
                         ?? throw new InvalidDataException("Capability token rỗng.");
        if (capability.SessionId != expectedSessionId)
            throw new CryptographicException("Capability token không thuộc phiên bot vừa tạo.");
        if (capability.DeviceId != _deviceId)
            throw new CryptographicException("Capability token không thuộc thiết bị đang đăng nhập.");
        if (!string.Equals(capability.BuildId, BuildId, StringComparison.Ordinal))
            throw new CryptographicException("Capability token không thuộc phiên bản rensaLio này.");

        // Only the difference between the two stamps is kept; expiry is then tracked locally from
        // receipt with Stopwatch, so client and server clocks need not agree.
        var lifetimeSeconds = capability.ExpiresAtUnix - capability.IssuedAtUnix;
        if (capability.IssuedAtUnix <= 0 || lifetimeSeconds < 120 || lifetimeSeconds > 600)
            throw new CryptographicException("Thời hạn capability token không hợp lệ.");

        // A missing permission list yields an empty set, which grants nothing.
        return new CapabilityGrant
        {
            Permissions = new HashSet<string>(capability.Permissions ?? [], StringComparer.Ordinal),
            Lifetime = TimeSpan.FromSeconds(lifetimeSeconds)
        };
    }

    /// <summary>
    /// Maps the URL-safe alphabet back to standard base64 and restores the padding: a 10-character
    /// value has remainder 2 and gains "==", while an 11-character one gains "=".
    /// </summary>
    private static byte[] DecodeBase64Url(string value)
    {
        value = value.Replace('-', '+').Replace('_', '/');
        value += (value.Length % 4) switch
        {
            0 => "",
            2 => "==",
            3 => "=",
            _ => throw new FormatException("Base64Url không hợp lệ.") // Length % 4 == 1 never decodes.
        };
        return Convert.FromBase64String(value);
    }

    /// <summary>
    /// Gate for starting bot actions. It needs the run permission and, on refusal, logs the action
    /// with the last error and returns false.
    /// </summary>
    public static bool CanStart(string action)
    {
        if (HasCapability("bot.run"))
            return true;

        Log.Notify($"[RENSALIO] Không thể {action}: {LastError}");
        return false;
    }

    /// <summary>
    /// Throws before taking the lock when the device id is not a GUID, so a malformed response
    /// leaves the previous identity intact; success also clears revocation and the last error.
    /// </summary>
    private static void SetAuthenticatedIdentity(string accessToken, string username, string deviceId)
    {
        if (!Guid.TryParse(deviceId, out var parsedDeviceId))
            throw new InvalidDataException("AuthServer không trả định danh thiết bị hợp lệ.");

        lock (Sync)
        {
            _accessToken = accessToken;
            _username = username;
            _deviceId = parsedDeviceId;
            _revoked = false;
            _lastError = string.Empty;
        }
    }

    /// <summary>
    /// Requests a one-time challenge, then signs the challenge id, nonce, normalized username and
    /// build id, joined by dots, with the device key. The public key is sent along with the
    /// signature.
    /// </summary>
    private static async Task<DeviceProof> CreateProofAsync(string username)
    {
        var challenge = await PostAsync<ChallengeResponse>("/auth/challenge", new Dictionary<string, object>(), false)
                            .ConfigureAwait(false);
        if (challenge == null || string.IsNullOrWhiteSpace(challenge.ChallengeId))
            throw new InvalidDataException("Máy chủ không cấp challenge xác thực.");

        using var key = OpenDeviceKey();
        using var ecdsa = new ECDsaCng(key);
        var publicKey = ecdsa.ExportSubjectPublicKeyInfo();
        // Trimming and lower-casing make " Alice" and "alice" produce the same signed text.
        var message = Encoding.UTF8.GetBytes($"{challenge.ChallengeId}.{challenge.Nonce}.{username.Trim().ToLowerInvariant()}.{BuildId}");
        var signature = ecdsa.SignData(message, HashAlgorithmName.SHA256);

        return new DeviceProof
        {
            ChallengeId = challenge.ChallengeId,
            Nonce = challenge.Nonce,
            PublicKey = Convert.ToBase64String(publicKey),
            Signature = Convert.ToBase64String(signature),
            DeviceName = Environment.MachineName,
            BuildId = BuildId
        };
    }

    /// <summary>
    /// Timer callback. It signs the session id, next counter and lease, and posts them without the
    /// access token. An accepted reply refreshes contact time, counter, verified capabilities and
    /// grace; a denial revokes at once; any other error keeps the session until the grace period
    /// since the last success has run out, then stops the bot.
    /// </summary>
    private static async Task HeartbeatAsync()
    {
        // If an earlier tick is still running, this one returns without touching the flag.
        if (Interlocked.Exchange(ref _heartbeatBusy, 1) != 0)
            return;

        try
        {
            string lease;
            Guid sessionId;
            long counter;
            lock (Sync)
            {
                lease = _leaseToken;
                sessionId = _sessionId;
                // Values are copied under the lock so the signature and the request body match,
                // even if StartSessionAsync replaces the session meanwhile.
                counter = _heartbeatCounter + 1;
            }

            var message = Encoding.UTF8.GetBytes($"{sessionId:N}\n{counter}\n{lease}");
            byte[] signature;
            using (var key = OpenDeviceKey())
            using (var ecdsa = new ECDsaCng(key))
                signature = ecdsa.SignData(message, HashAlgorithmName.SHA256);

            var response = await PostAsync<LeaseResponse>("/bot/sessions/heartbeat", new Dictionary<string, object>
            {
                ["leaseToken"] = lease,
                ["sessionId"] = sessionId,
                ["counter"] = counter,
                ["deviceSignature"] = Convert.ToBase64String(signature)
            }, useAccessToken: false).ConfigureAwait(false);

            // A 2xx reply without Authorized is treated like an HTTP denial, so both paths revoke.
            if (response is not { Authorized: true })
                throw new ApiDeniedException(response?.Message ?? "Phiên bot không còn hợp lệ.", HttpStatusCode.Unauthorized);

            // A capability that fails verification throws CryptographicException, which reaches
            // the generic handler: there is no revoke, and the contact time is simply not renewed.
            var capabilityGrant = VerifyCapability(response.CapabilityToken, sessionId);
            lock (Sync)
            {
                _lastSuccessfulContactUtc = DateTime.UtcNow;
                _lastSuccessfulContactTimestamp = Stopwatch.GetTimestamp();
                // The counter is committed only after success, so the next tick after a failure
                // signs the same counter again.
                _heartbeatCounter = counter;
                _isVip = response.IsVip;
                _capabilities = capabilityGrant.Permissions;
                _capabilityLifetime = capabilityGrant.Lifetime;
                _capabilityReceivedTimestamp = Stopwatch.GetTimestamp();
                _gracePeriod = TimeSpan.FromSeconds(Math.Max(60, response.GraceSeconds));
                _lastError = string.Empty;
            }
        }
        catch (ApiDeniedException deniedEx)
        {
            Revoke(deniedEx.Message);
        }
        catch (Exception ex)
        {
            bool expiredOffline;
            lock (Sync)
            {
                _lastError = "Mất kết nối máy chủ xác thực: " + ex.Message;
                // With a 900-second grace, a last success 901 seconds ago stops the bot, while at
                // 600 seconds only the error text changes.
                expiredOffline = Stopwatch.GetElapsedTime(_lastSuccessfulContactTimestamp) > _gracePeriod;
            }

            if (expiredOffline)
                StopBotAfterAuthorizationLoss();
        }
        finally
        {
            // Cleared in finally so an exception cannot block heartbeats for good.
            Interlocked.Exchange(ref _heartbeatBusy, 0);
        }
    }

    /// <summary>
    /// Closes every gate at once: revoked makes IsAuthorized false and the cleared set removes all
    /// permissions, then the bot is stopped.
    /// </summary>
    private static void Revoke(string message)
    {
        lock (Sync)
        {
            _revoked = true;
            _capabilities.Clear();
            _lastError = message;
        }

        // Called after leaving the lock so that stopping the bot does not run while Sync is held.
        StopBotAfterAuthorizationLoss();
    }

    private static void StopBotAfterAuthorizationLoss()
    {
        try
        {
            // Stops only a bot that is running; the log line is written either way.
            if (Kernel.Bot?.Running == true)
                Kernel.Bot.Stop();
            Log.Notify($"[RENSALIO] Đã dừng bot: {LastError}");
        }
        catch
        {
            // The capability gate has already closed. A native client error must not trap the background timer.
        }
    }

    /// <summary>
    /// Posts JSON to the base URL plus the endpoint, optionally with the bearer access token, and
    /// returns the deserialized body, or null for a blank one. Statuses 401, 403 and 429 throw
    /// ApiDeniedException and any other non-2xx status throws HttpRequestException, both preferring
    /// the body's Message.
    /// </summary>
    private static async Task<T> PostAsync<T>(string endpoint, object body, bool useAccessToken = false)
        where T : class
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, _apiBase + endpoint)
        {
            Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json")
        };

        if (useAccessToken)
        {
            string token;
            lock (Sync)
                token = _accessToken;
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        }

        using var response = await Http.SendAsync(request).ConfigureAwait(false);
        var raw = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
        var value = string.IsNullOrWhiteSpace(raw) ? null : JsonSerializer.Deserialize<T>(raw, JsonOptions);
        // Reflection lets any response type with a Message property supply the error text without
        // a shared base type.
        var message = value?.GetType().GetProperty("Message")?.GetValue(value)?.ToString();

        if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden or HttpStatusCode.TooManyRequests)
            throw new ApiDeniedException(message ?? $"Máy chủ từ chối: HTTP {(int)response.StatusCode}.", response.StatusCode);

        if (!response.IsSuccessStatusCode)
            throw new HttpRequestException(message ?? $"HTTP {(int)response.StatusCode}.");

        return value;
    }

    /// <summary>
    /// The key lives in per-user software key storage and persists across runs; on first use it is
    /// created as a P-256 signing key, and its public half identifies this device in each proof.
    /// </summary>
    private static CngKey OpenDeviceKey()
    {
        var provider = CngProvider.MicrosoftSoftwareKeyStorageProvider;
        if (CngKey.Exists(DeviceKeyName, provider, CngKeyOpenOptions.None))
            return CngKey.Open(DeviceKeyName, provider, CngKeyOpenOptions.None);

        return CngKey.Create(CngAlgorithm.ECDsaP256, DeviceKeyName, new CngKeyCreationParameters
        {
            Provider = provider,
            KeyUsage = CngKeyUsages.Signing,
            KeyCreationOptions = CngKeyCreationOptions.None
        });
    }

    /// <summary>
    /// Stored beside the application in a User folder, so each install has its own saved session.
    /// </summary>
    private static string RememberedSessionPath =>
        Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "User", "BotAuthSession.dat");

    /// <summary>
    /// Requires a token, a device id and both stamps. The cache counts only if it was written no
    /// more than a minute in the future, has over a minute left, and was never valid for longer
    /// than two hours: cached 10:00, expiring 11:30, checked at 11:00 passes, while an 12:30 expiry
    /// fails the two-hour bound.
    /// </summary>
    private static bool IsCachedAccessUsable(RememberedSession remembered)
    {
        if (string.IsNullOrWhiteSpace(remembered.AccessToken) ||
            string.IsNullOrWhiteSpace(remembered.DeviceId) ||
            remembered.AccessExpiresAtUtc == default ||
            remembered.AccessCachedAtUtc == default)
        {
            return false;
        }

        var now = DateTime.UtcNow;

        // Protect against rolling the device clock backwards and replaying a longer-lived cache.
        return remembered.AccessCachedAtUtc <= now.AddMinutes(1) &&
               remembered.AccessExpiresAtUtc > now.AddMinutes(1) &&
               remembered.AccessExpiresAtUtc <= remembered.AccessCachedAtUtc.AddHours(2);
    }

    /// <summary>
    /// Returns null when no file exists; otherwise it decrypts with DPAPI for the current user plus
    /// fixed entropy and deserializes, wiping both byte buffers whatever happens. Read and
    /// decryption errors propagate to the caller.
    /// </summary>
    private static RememberedSession LoadRememberedSession()
    {
        if (!File.Exists(RememberedSessionPath))
            return null;

        var encrypted = File.ReadAllBytes(RememberedSessionPath);
        byte[] plaintext = null;
        try
        {
            // Only the Windows user who protected the data can unprotect it; for anyone else this
            // throws CryptographicException.
            plaintext = ProtectedData.Unprotect(encrypted, Encoding.UTF8.GetBytes("TELNETRA-rensaLio-R5"), DataProtectionScope.CurrentUser);
            return JsonSerializer.Deserialize<RememberedSession>(plaintext, JsonOptions);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(encrypted);
            if (plaintext != null)
                CryptographicOperations.ZeroMemory(plaintext);
        }
    }

    private static void ClearRememberedSession()
    {
        try
        {
            if (File.Exists(RememberedSessionPath))
                File.Delete(RememberedSessionPath);
        }
        catch
        {
            // A failed cache deletion must not prevent login.
        }
    }

    /// <summary>
    /// Maps the three statuses that PostAsync turns into ApiDeniedException; any other status is
    /// Unknown.
    /// </summary>
    private static LoginFailureKind ToFailureKind(HttpStatusCode statusCode)
    {
        return statusCode switch
        {
            HttpStatusCode.Unauthorized => LoginFailureKind.AuthenticationExpired,
            HttpStatusCode.Forbidden => LoginFailureKind.ServerDenied,
            HttpStatusCode.TooManyRequests => LoginFailureKind.RateLimited,
            _ => LoginFailureKind.Unknown
        };
    }

    /// <summary>
    /// Result of login, restore, password change and session start. Setters are private, so only Ok
    /// and Fail build one, and FailureKind stays Unknown on success.
    /// </summary>
    public sealed class LoginResult
    {
        public bool Success { get; private set; }
        public bool MustChangePassword { get; private set; }
        public bool UsedCachedAccessToken { get; private set; }
        public LoginFailureKind FailureKind { get; private set; }
        public string Message { get; private set; }

        public static LoginResult Ok(bool mustChange, string message, bool usedCachedAccessToken = false) =>
            new() { Success = true, MustChangePassword = mustChange, Message = message, UsedCachedAccessToken = usedCachedAccessToken };

        public static LoginResult Fail(string message, LoginFailureKind failureKind = LoginFailureKind.Unknown) =>
            new() { Success = false, Message = message, FailureKind = failureKind };
    }

    /// <summary>
    /// Separates refusals by credentials or server from network and local-file problems, so callers
    /// can react to each differently.
    /// </summary>
    public enum LoginFailureKind
    {
        Unknown,
        AuthenticationExpired,
        ServerDenied,
        RateLimited,
        Network,
        LocalSession
    }

    /// <summary>
    /// Reply of the challenge endpoint; both values are echoed back and covered by the signature in
    /// CreateProofAsync.
    /// </summary>
    private sealed class ChallengeResponse
    {
        public string ChallengeId { get; set; }
        public string Nonce { get; set; }
    }

    /// <summary>
    /// Fields sent with login and refresh requests so the server can check the device signature.
    /// </summary>
    private sealed class DeviceProof
    {
        public string ChallengeId { get; set; }
        public string Nonce { get; set; }
        public string PublicKey { get; set; }
        public string Signature { get; set; }
        public string DeviceName { get; set; }
        public string BuildId { get; set; }
    }

    /// <summary>
    /// Reply to login and refresh; it is trusted only when Success is set and AccessToken is not
    /// blank.
    /// </summary>
    private sealed class AuthResponse
    {
        public bool Success { get; set; }
        public string Message { get; set; }
        public string AccessToken { get; set; }
        public string RefreshToken { get; set; }
        public DateTime AccessExpiresAtUtc { get; set; }
        public bool MustChangePassword { get; set; }
        public string Username { get; set; }
        public string DeviceId { get; set; }
    }

    /// <summary>
    /// Reply to session start and heartbeat; the initialized defaults survive when the JSON omits
    /// those fields.
    /// </summary>
    private sealed class LeaseResponse
    {
        public bool IsVip { get; set; }
        public bool Authorized { get; set; }
        public string Message { get; set; }
        public string LeaseToken { get; set; }
        public Guid SessionId { get; set; }
        public string CapabilityToken { get; set; }
        public DateTime? CapabilityExpiresAtUtc { get; set; }
        public PackKeyEnvelope PackKey { get; set; }
        public int HeartbeatSeconds { get; set; } = 60;
        public int GraceSeconds { get; set; } = 900;
    }

    /// <summary>
    /// Body of the signed capability token; VerifyCapability checks the device, session and build,
    /// and reads only the permissions and the two timestamps besides them.
    /// </summary>
    private sealed class CapabilityPayload
    {
        public long UserId { get; set; }
        public Guid DeviceId { get; set; }
        public Guid SessionId { get; set; }
        public string BuildId { get; set; }
        public string[] Permissions { get; set; }
        public long IssuedAtUnix { get; set; }
        public long ExpiresAtUnix { get; set; }
    }

    /// <summary>
    /// Verified permissions and lifetime, copied into the capability fields under the lock.
    /// </summary>
    private sealed class CapabilityGrant
    {
        public HashSet<string> Permissions { get; set; }
        public TimeSpan Lifetime { get; set; }
    }

    /// <summary>
    /// Encrypted pack-key delivery: the server's ephemeral ECDH key plus the AES-GCM nonce, tag and
    /// ciphertext, each as base64.
    /// </summary>
    private sealed class PackKeyEnvelope
    {
        public int KeyVersion { get; set; }
        public string PackSha256 { get; set; }
        public string ServerKeyAgreementPublicKey { get; set; }
        public string Nonce { get; set; }
        public string Tag { get; set; }
        public string Ciphertext { get; set; }
        public DateTime ExpiresAtUtc { get; set; }
    }

    private sealed class SimpleResponse
    {
        public bool Success { get; set; }
        public string Message { get; set; }
    }

    /// <summary>
    /// DPAPI-protected JSON kept on disk for the remember option; AccessCachedAtUtc bounds how long
    /// a cached token may be trusted.
    /// </summary>
    private sealed class RememberedSession
    {
        public string Username { get; set; }
        public string RefreshToken { get; set; }
        public string AccessToken { get; set; }
        public DateTime AccessExpiresAtUtc { get; set; }
        public DateTime AccessCachedAtUtc { get; set; }
        public string DeviceId { get; set; }
    }

    /// <summary>
    /// Marks an explicit refusal, raised by PostAsync or by a rejected heartbeat, and carries its
    /// status for ToFailureKind.
    /// </summary>
    private sealed class ApiDeniedException : Exception
    {
        public HttpStatusCode StatusCode { get; }

        public ApiDeniedException(string message, HttpStatusCode statusCode) : base(message)
        {
            StatusCode = statusCode;
        }
    }
}
