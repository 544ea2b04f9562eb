using Cyvitro.Client.Services;
using Xunit;

namespace Cyvitro.Client.Tests;

public class SessionTests
{
    [Fact]
    public async Task SessionIsRememberedAcrossStartsUntilLogout()
    {
        using var api = TestHost.NewApiClient();
        var signedIn = await TestHost.SignInAsync(api, "deniz", "Deniz-Parola-1");
        // This service is thrown away. Only what the credential store persisted carries over to
        // the next start.
        new SessionService(api, new CredentialStore()).SetAuthenticated(signedIn.Tokens!, signedIn.User!);

        using var nextStartApi = TestHost.NewApiClient();
        var restored = new SessionService(nextStartApi, new CredentialStore());
        Assert.True(await restored.TryRestoreAsync());
        Assert.True(restored.IsAuthenticated);
        var handoff = await nextStartApi.CreateWebSessionAsync((await restored.EnsureAccessTokenAsync())!);
        Assert.NotEmpty(handoff.Code);
        // Restoring rotated the refresh token, so the one issued at sign-in is now refused.
        var refusedOld = await Assert.ThrowsAsync<ApiException>(() => api.RefreshAsync(signedIn.Tokens!.RefreshToken));
        Assert.Equal(401, refusedOld.StatusCode);

        // Read before logout, so the check below proves the server revoked the token, not just
        // that the store forgot it.
        var storedBeforeLogout = new CredentialStore().ReadRefreshToken()!;
        await restored.LogoutAsync();
        Assert.False(restored.IsAuthenticated);
        Assert.Null(new CredentialStore().ReadRefreshToken());
        var refused = await Assert.ThrowsAsync<ApiException>(() => api.RefreshAsync(storedBeforeLogout));
        Assert.Equal("invalid_or_expired_token", refused.Code);
        Assert.False(await new SessionService(api, new CredentialStore()).TryRestoreAsync());

        var idle = await TestHost.SignInAsync(api, "deniz", "Deniz-Parola-1");
        var expired = new SessionService(api, new CredentialStore());
        // The access token here is already a minute past expiry. Logout must still revoke the
        // refresh token on the server.
        expired.SetAuthenticated(idle.Tokens! with { AccessToken = "suresi-dolmus", AccessExpiresAt = DateTimeOffset.UtcNow.AddMinutes(-1) }, idle.User!);
        await expired.LogoutAsync();
        Assert.Equal(401, (await Assert.ThrowsAsync<ApiException>(() => api.RefreshAsync(idle.Tokens!.RefreshToken))).StatusCode);
    }

    [Fact]
    public async Task AnAccessTokenNearItsExpiryIsRefreshedFirst()
    {
        using var api = TestHost.NewApiClient();
        var signedIn = await TestHost.SignInAsync(api, "deniz", "Deniz-Parola-1");
        // Tokens live AccessLifetimeSeconds (30 s). That counts as near expiry, so the first
        // EnsureAccessTokenAsync refreshes and rotates both tokens.
        Assert.True(signedIn.Tokens!.AccessExpiresAt < DateTimeOffset.UtcNow.AddSeconds(TestHost.AccessLifetimeSeconds + 5));
        var session = new SessionService(api, new CredentialStore());
        session.SetAuthenticated(signedIn.Tokens, signedIn.User!);

        var fresh = await session.EnsureAccessTokenAsync();
        Assert.NotEqual(signedIn.Tokens.AccessToken, fresh);
        Assert.NotEqual(signedIn.Tokens.RefreshToken, new CredentialStore().ReadRefreshToken());
        var me = await api.MeAsync(fresh!);
        Assert.Equal("deniz", me.Username);
    }

    [Fact]
    public async Task ARefusedRefreshForgetsTheStoredTokenAndPropagatesWhenForced()
    {
        using var api = TestHost.NewApiClient();
        // The server never issued this token. A failed restore must also clear it from the store.
        new CredentialStore().SaveRefreshToken("sunucunun-tanimadigi-token");
        var session = new SessionService(api, new CredentialStore());
        Assert.False(await session.TryRestoreAsync());
        Assert.Null(new CredentialStore().ReadRefreshToken());
        Assert.Null(await session.EnsureAccessTokenAsync());

        var signedIn = await TestHost.SignInAsync(api, "deniz", "Deniz-Parola-1");
        session.SetAuthenticated(signedIn.Tokens!, signedIn.User!);
        // After server-side logout, ForceRefreshAsync surfaces the 401. EnsureAccessTokenAsync
        // above returned null instead.
        await api.LogoutAsync(signedIn.Tokens!.AccessToken);
        var refused = await Assert.ThrowsAsync<ApiException>(() => session.ForceRefreshAsync());
        Assert.Equal(401, refused.StatusCode);
    }
}
