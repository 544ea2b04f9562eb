/*
 * Holds the signed-in tokens and user in memory and persists only the refresh token through
 * CredentialStore. TryRestoreAsync turns a stored refresh token into a session, and
 * EnsureAccessTokenAsync hands out the access token, refreshing it within a minute of expiry.
 * ClearLocalSession and LogoutAsync drop both memory and stored state.
 */
using System;
using System.Threading.Tasks;
using Cyvitro.Client.Models;

namespace Cyvitro.Client.Services;

public sealed class SessionService
{
    private static readonly TimeSpan RefreshMargin = TimeSpan.FromMinutes(1);
    private readonly CyvitroApiClient _api;
    private readonly CredentialStore _credentials;
    private TokenSet? _tokens;
    private UserSummary? _user;

    public SessionService(CyvitroApiClient api, CredentialStore credentials)
    {
        _api = api;
        _credentials = credentials;
    }

    public bool IsAuthenticated => _tokens is not null && _user is not null;

    public void SetAuthenticated(TokenSet tokens, UserSummary user)
    {
        _tokens = tokens;
        _user = user;
        _credentials.SaveRefreshToken(tokens.RefreshToken);
    }

    public async Task<bool> TryRestoreAsync()
    {
        var stored = _credentials.ReadRefreshToken();
        if (string.IsNullOrWhiteSpace(stored)) return false;
        try
        {
            var tokens = await _api.RefreshAsync(stored);
            var user = await _api.MeAsync(tokens.AccessToken);
            SetAuthenticated(tokens, user);
            return true;
        }
        catch (ApiException ex) when (ex.StatusCode == 401)
        {
            AppLog.Write("Stored session refused: " + ex.Code);
            ClearLocalSession();
            return false;
        }
    }

    public async Task<string?> EnsureAccessTokenAsync()
    {
        if (_tokens is null) return null;
        // Example: expiry at 12:00:30 makes 11:59:30 the cutoff, after which a refresh is forced.
        if (_tokens.AccessExpiresAt - RefreshMargin > DateTimeOffset.UtcNow) return _tokens.AccessToken;
        return await ForceRefreshAsync();
    }

    public async Task<string?> ForceRefreshAsync()
    {
        if (_tokens is null || _user is null) return null;
        // SetAuthenticated stores the new set, including a rotated refresh token, before the
        // access token is read back.
        SetAuthenticated(await _api.RefreshAsync(_tokens.RefreshToken), _user);
        return _tokens.AccessToken;
    }

    public void ClearLocalSession()
    {
        _tokens = null;
        _user = null;
        _credentials.DeleteRefreshToken();
    }

    public async Task LogoutAsync()
    {
        if (_tokens is not null)
        {
            try
            {
                // Fetching the token may itself refresh; any failure is only logged, and local
                // state is cleared regardless.
                await _api.LogoutAsync((await EnsureAccessTokenAsync())!);
            }
            catch (Exception ex)
            {
                AppLog.Write("Server logout failed: " + ex.Message);
            }
        }
        ClearLocalSession();
    }
}
