/*
 * Talks to the Cyvitro HTTP API for the Windows client: device preflight and bootstrap, login with
 * an optional two-factor step, token refresh, profile, games, launch contracts, web-session
 * handoff and logout. Each request is built by GetJsonAsync or a POST helper, which add platform,
 * version and device headers and an optional bearer token. A non-success status becomes a logged
 * ApiException, and a success becomes a JsonDocument. The typed methods then copy fields from that
 * document into model records. The device identity is shared state that every request reads, and
 * UpdateDevice can replace it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cyvitro.Client.Models;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Cyvitro.Client.Services;

public sealed class CyvitroApiClient : IDisposable
{
    public const string ClientVersion = "0.20.0-alpha.10";
    /// <summary>
    /// The CYVITRO_API_URL environment variable overrides the default base. Its value should end
    /// with '/', because a relative path such as "client/preflight/" replaces the last segment of a
    /// base that lacks one.
    /// </summary>
    public static readonly Uri BaseUri = new(Environment.GetEnvironmentVariable("CYVITRO_API_URL") ?? "https://cyvitro.com/api/v1/");
    private readonly HttpClient _http;
    /// <summary>
    /// Not readonly, so UpdateDevice can swap it; headers and payloads read it at send time, so a
    /// renamed device shows up on the next request.
    /// </summary>
    private DeviceIdentity _device;

    public CyvitroApiClient(DeviceIdentity device)
    {
        _device = device;
        // One HttpClient is kept for the life of this object, with a 20-second timeout per
        // request, and Dispose releases it.
        _http = new HttpClient
        {
            BaseAddress = BaseUri,
            Timeout = TimeSpan.FromSeconds(20)
        };
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("Cyvitro-Client/" + ClientVersion);
    }

    public void UpdateDevice(DeviceIdentity device) => _device = device;

    /// <summary>
    /// Preflight and bootstrap send only the device payload with no bearer token, and they return
    /// the raw document, which the caller must dispose.
    /// </summary>
    public async Task<JsonDocument> PreflightAsync(CancellationToken ct = default)
        => await PostJsonAsync("client/preflight/", DevicePayload(), null, ct);

    public async Task<JsonDocument> BootstrapAsync(CancellationToken ct = default)
        => await PostJsonAsync("client/bootstrap/", DevicePayload(), null, ct);

    public async Task<LoginResult> LoginAsync(string identity, string password, string bootstrapToken, CancellationToken ct = default)
    {
        var payload = new Dictionary<string, object?>
        {
            ["identity"] = identity,
            ["password"] = password,
            ["bootstrap_token"] = bootstrapToken,
            ["device_id"] = _device.DeviceId,
            ["device_name"] = _device.DeviceName,
            ["platform"] = "windows",
            ["client_version"] = ClientVersion
        };

        // Login uses the helper that also names 202 Accepted as a valid response.
        using var doc = await PostJsonAllow202Async("auth/login/", payload, null, ct);
        var root = doc.RootElement;
        // When two_factor_required is true, the result carries the challenge token from the nested
        // "challenge" object and no tokens; GetProperty throws if that object is missing.
        if (root.TryGetProperty("two_factor_required", out var tf) && tf.ValueKind == JsonValueKind.True)
        {
            var challenge = JsonHelpers.StringOrEmpty(root.GetProperty("challenge"), "challenge_token");
            return new LoginResult(true, challenge, null, null, JsonHelpers.StringOrEmpty(root, "message"));
        }

        // Otherwise the body must hold both "tokens" and "user", or ParseAuthenticated throws.
        return ParseAuthenticated(root);
    }

    /// <summary>
    /// Second login step: sends the challenge token from LoginAsync together with the user's code,
    /// and parses the same tokens-and-user shape.
    /// </summary>
    public async Task<LoginResult> VerifyTwoFactorAsync(string challengeToken, string code, CancellationToken ct = default)
    {
        using var doc = await PostJsonAsync("auth/2fa/", new { challenge_token = challengeToken, code }, null, ct);
        return ParseAuthenticated(doc.RootElement);
    }

    public async Task<TokenSet> RefreshAsync(string refreshToken, CancellationToken ct = default)
    {
        // Sends the refresh token with the current device fields; only the "tokens" object is
        // read, and a missing one throws.
        using var doc = await PostJsonAsync("auth/refresh/", new
        {
            refresh_token = refreshToken,
            device_id = _device.DeviceId,
            device_name = _device.DeviceName,
            platform = "windows",
            client_version = ClientVersion
        }, null, ct);
        return ParseTokens(doc.RootElement.GetProperty("tokens"));
    }

    public async Task<UserSummary> MeAsync(string accessToken, CancellationToken ct = default)
    {
        using var doc = await GetJsonAsync("me/", accessToken, ct);
        var root = doc.RootElement;
        // Accepts the user either wrapped in a "user" property or as the root object itself.
        var user = root.TryGetProperty("user", out var u) ? u : root;
        return ParseUser(user);
    }

    public async Task<JsonDocument> GamesAsync(CancellationToken ct = default)
        => await GetJsonAsync("games/?limit=30", null, ct);

    public async Task<LaunchContract> GetGameClientProfileAsync(string slug, CancellationToken ct = default)
    {
        // Looks up a single game by slug with no token; the slug is escaped, so "a b" is sent as
        // "a%20b".
        using var doc = await GetJsonAsync("games/?slug=" + Uri.EscapeDataString(slug), null, ct);
        var root = doc.RootElement;
        var gameCenter = root.TryGetProperty("game_center", out var gc) ? gc : root;
        var game = gameCenter.GetProperty("game");
        var client = gameCenter.GetProperty("client");
        // The display name comes from the "ad" field and falls back to "name" when that field is
        // blank.
        var gameName = JsonHelpers.StringOrEmpty(game, "ad");
        if (string.IsNullOrWhiteSpace(gameName))
        {
            gameName = JsonHelpers.StringOrEmpty(game, "name");
        }
        var remote = new RemoteGame(
            JsonHelpers.Int64OrZero(game, "id"),
            gameName,
            JsonHelpers.StringOrEmpty(game, "slug"));

        var gameClientType = JsonHelpers.StringOrEmpty(client, "launch_type");
        var gameProtocol = JsonHelpers.StringOrEmpty(client, "protocol_slug");
        // An empty protocol_slug falls back to the game slug.
        if (string.IsNullOrWhiteSpace(gameProtocol)) gameProtocol = remote.Slug;

        return new LaunchContract(
            JsonHelpers.BoolOrFalse(client, "enabled") && !gameClientType.Equals("none", StringComparison.OrdinalIgnoreCase),
            string.Empty,
            remote,
            gameClientType,
            gameProtocol,
            JsonHelpers.StringOrEmpty(client, "external_app_id"),
            "cyvitro://game/" + Uri.EscapeDataString(remote.Slug) + "/launch",
            JsonHelpers.StringOrEmpty(client, "current_version"),
            JsonHelpers.StringOrEmpty(client, "download_url"),
            true);
    }

    public async Task<JsonDocument> LaunchContractAsync(string slug, string accessToken, CancellationToken ct = default)
        => await PostJsonAsync("games/launch/", new { slug }, accessToken, ct);

    /// <summary>
    /// Exchanges the access token for web-session handoff details, redirecting to "/sosyal" unless
    /// told otherwise; a missing "web_session" object throws.
    /// </summary>
    public async Task<WebSessionHandoff> CreateWebSessionAsync(string accessToken, string redirect = "/sosyal", CancellationToken ct = default)
    {
        using var doc = await PostJsonAsync("client/web-session/", new { redirect }, accessToken, ct);
        var ws = doc.RootElement.GetProperty("web_session");
        return new WebSessionHandoff(
            JsonHelpers.StringOrEmpty(ws, "handoff_code"),
            JsonHelpers.StringOrEmpty(ws, "consume_url"),
            JsonHelpers.StringOrEmpty(ws, "redirect"),
            JsonHelpers.Int32OrZero(ws, "expires_in"),
            JsonHelpers.BoolOrFalse(ws, "one_time"),
            JsonHelpers.BoolOrFalse(ws, "code_in_url"));
    }

    public async Task<LaunchContract> GetLaunchContractAsync(string slug, string accessToken, CancellationToken ct = default)
    {
        using var doc = await LaunchContractAsync(slug, accessToken, ct);
        var root = doc.RootElement;
        // The contract may sit under "launch_contract" or be the root itself; "game" and "launch"
        // are required and throw if absent.
        var contract = root.TryGetProperty("launch_contract", out var lc) ? lc : root;
        var game = contract.GetProperty("game");
        var launch = contract.GetProperty("launch");
        // "build" and "security" are optional. A missing one leaves a default JsonElement whose
        // ValueKind is Undefined, so each is checked for Object before reading, and the result
        // falls back to empty strings or false.
        var build = contract.TryGetProperty("build", out var b) ? b : default;
        var security = contract.TryGetProperty("security", out var s) ? s : default;
        var remote = new RemoteGame(JsonHelpers.Int64OrZero(game, "id"), JsonHelpers.StringOrEmpty(game, "name"), JsonHelpers.StringOrEmpty(game, "slug"));
        return new LaunchContract(
            JsonHelpers.BoolOrFalse(contract, "allowed"),
            JsonHelpers.StringOrEmpty(contract, "request_id"),
            remote,
            JsonHelpers.StringOrEmpty(launch, "type"),
            JsonHelpers.StringOrEmpty(launch, "profile_key"),
            JsonHelpers.StringOrEmpty(launch, "external_app_id"),
            JsonHelpers.StringOrEmpty(launch, "deep_link"),
            build.ValueKind == JsonValueKind.Object ? JsonHelpers.StringOrEmpty(build, "version") : string.Empty,
            build.ValueKind == JsonValueKind.Object ? JsonHelpers.StringOrEmpty(build, "download_url") : string.Empty,
            security.ValueKind == JsonValueKind.Object && JsonHelpers.BoolOrFalse(security, "confirmation_required"));
    }

    public async Task LogoutAsync(string accessToken, CancellationToken ct = default)
    {
        // The response document is disposed unread; only a failure status matters here, and it
        // surfaces as an ApiException.
        using var _ = await PostJsonAsync("auth/logout/", new { }, accessToken, ct);
    }

    /// <summary>
    /// The serializer keeps property names as written, so these snake_case names are the keys sent
    /// on the wire.
    /// </summary>
    private object DevicePayload() => new
    {
        device_id = _device.DeviceId,
        device_name = _device.DeviceName,
        platform = "windows",
        client_version = ClientVersion
    };

    private async Task<JsonDocument> GetJsonAsync(string relative, string? accessToken, CancellationToken ct)
    {
        using var req = new HttpRequestMessage(HttpMethod.Get, relative);
        ApplyHeaders(req, accessToken);
        return await SendAsync(req, ct);
    }

    private async Task<JsonDocument> PostJsonAsync(string relative, object body, string? accessToken, CancellationToken ct)
    {
        using var req = new HttpRequestMessage(HttpMethod.Post, relative)
        {
            Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json")
        };
        ApplyHeaders(req, accessToken);
        return await SendAsync(req, ct);
    }

    private async Task<JsonDocument> PostJsonAllow202Async(string relative, object body, string? accessToken, CancellationToken ct)
    {
        using var req = new HttpRequestMessage(HttpMethod.Post, relative)
        {
            Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json")
        };
        ApplyHeaders(req, accessToken);
        using var res = await _http.SendAsync(req, ct);
        var text = await res.Content.ReadAsStringAsync(ct);
        // Same flow as SendAsync, except that 202 Accepted is named explicitly as allowed.
        if (!res.IsSuccessStatusCode && res.StatusCode != HttpStatusCode.Accepted)
        {
            var ex = ParseError((int)res.StatusCode, text);
            AppLog.Write($"API error: {req.Method} {req.RequestUri}; status={(int)res.StatusCode}; code={ex.Code}; message={ex.Message}");
            throw ex;
        }
        return JsonDocument.Parse(text);
    }

    private async Task<JsonDocument> SendAsync(HttpRequestMessage req, CancellationToken ct)
    {
        // The body is read before the status check so that an error body can be parsed into the
        // exception; the response is disposed on return.
        using var res = await _http.SendAsync(req, ct);
        var text = await res.Content.ReadAsStringAsync(ct);
        if (!res.IsSuccessStatusCode)
        {
            var ex = ParseError((int)res.StatusCode, text);
            AppLog.Write($"API error: {req.Method} {req.RequestUri}; status={(int)res.StatusCode}; code={ex.Code}; message={ex.Message}");
            throw ex;
        }
        // The parsed document is returned undisposed; each caller owns it and disposes it, as the
        // using declarations in the typed methods do.
        return JsonDocument.Parse(text);
    }

    /// <summary>
    /// Every request carries the platform, the version, the device id and a sanitized device name;
    /// TryAddWithoutValidation skips the header parser's checks.
    /// </summary>
    private void ApplyHeaders(HttpRequestMessage req, string? accessToken)
    {
        req.Headers.TryAddWithoutValidation("X-Client-Platform", "windows");
        req.Headers.TryAddWithoutValidation("X-Client-Version", ClientVersion);
        req.Headers.TryAddWithoutValidation("X-Device-ID", _device.DeviceId);
        req.Headers.TryAddWithoutValidation("X-Device-Name", ToAsciiHeaderValue(_device.DeviceName));
        // A null or blank token adds no Authorization header, which is how the anonymous calls are
        // sent.
        if (!string.IsNullOrWhiteSpace(accessToken))
        {
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        }
    }

    /// <summary>
    /// Makes the device name fit a header. A blank name becomes "Windows-PC", any character outside
    /// printable ASCII becomes '-', runs of dashes collapse, and edge spaces and dashes are
    /// trimmed. For example, "Çalışma PC" becomes "-al--ma PC", then "-al-ma PC", then "al-ma PC".
    /// A name made only of non-ASCII letters ends up empty.
    /// </summary>
    private static string ToAsciiHeaderValue(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return "Windows-PC";
        var trimmed = value.Trim();
        var ascii = new string(trimmed.Select(ch => ch is >= ' ' and <= '~' ? ch : '-').ToArray());
        // A single Replace pass is not enough: "----" becomes "--" after the first pass and "-"
        // after the second.
        while (ascii.Contains("--", StringComparison.Ordinal))
        {
            ascii = ascii.Replace("--", "-", StringComparison.Ordinal);
        }
        return ascii.Trim(' ', '-');
    }

    /// <summary>
    /// Expects an error body shaped as {"error":{"code","message"}}. A non-JSON body throws inside
    /// the try and is swallowed. That case and a JSON body without "error" both fall back to code
    /// "http_error", with the status in the message.
    /// </summary>
    private static ApiException ParseError(int status, string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            if (root.TryGetProperty("error", out var err))
            {
                return new ApiException(status, JsonHelpers.StringOrEmpty(err, "code"), JsonHelpers.StringOrEmpty(err, "message"), json);
            }
        }
        catch
        {
        }
        return new ApiException(status, "http_error", $"Sunucu isteği başarısız ({status}).", json);
    }

    /// <summary>
    /// Both "tokens" and "user" must be present, and the success message is fixed on the client.
    /// </summary>
    private static LoginResult ParseAuthenticated(JsonElement root)
    {
        var tokens = ParseTokens(root.GetProperty("tokens"));
        var user = ParseUser(root.GetProperty("user"));
        return new LoginResult(false, null, tokens, user, "Giriş başarılı.");
    }

    private static TokenSet ParseTokens(JsonElement t)
        => new(
            JsonHelpers.StringOrEmpty(t, "access_token"),
            JsonHelpers.StringOrEmpty(t, "refresh_token"),
            JsonHelpers.DateOrNow(t, "access_expires_at"),
            JsonHelpers.DateOrNow(t, "refresh_expires_at"),
            JsonHelpers.Int64OrZero(t, "session_id"),
            JsonHelpers.StringOrEmpty(t, "device_id"));

    private static UserSummary ParseUser(JsonElement u)
    {
        var id = JsonHelpers.Int64OrZero(u, "id");
        var username = JsonHelpers.StringOrEmpty(u, "username");
        var email = JsonHelpers.StringOrEmpty(u, "email");
        var role = JsonHelpers.StringOrEmpty(u, "role");
        var accountType = JsonHelpers.StringOrEmpty(u, "account_type");
        // An empty avatar string is passed on as null.
        var avatar = JsonHelpers.StringOrEmpty(u, "avatar");
        return new UserSummary(
            id,
            username,
            email,
            role,
            accountType,
            string.IsNullOrEmpty(avatar) ? null : avatar,
            JsonHelpers.Int32OrZero(u, "level"),
            JsonHelpers.Int32OrZero(u, "xp"));
    }

    public void Dispose() => _http.Dispose();
}
