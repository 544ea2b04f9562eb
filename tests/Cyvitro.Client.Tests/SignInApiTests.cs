using Cyvitro.Client.Services;
using Xunit;

namespace Cyvitro.Client.Tests;

public class SignInApiTests
{
    [Fact]
    public async Task StartUpPreflightAllowsThisClientAndBootstrapGivesAToken()
    {
        using var api = TestHost.NewApiClient();
        using var preflight = await api.PreflightAsync();
        Assert.True(JsonHelpers.BoolOrFalse(preflight.RootElement.GetProperty("preflight"), "allowed"));

        using var bootstrap = await api.BootstrapAsync();
        Assert.NotEmpty(JsonHelpers.StringOrEmpty(bootstrap.RootElement.GetProperty("bootstrap"), "bootstrap_token"));
    }

    [Fact]
    public async Task SignInChecksPasswordAndRefusesAReusedBootstrapToken()
    {
        using var api = TestHost.NewApiClient();
        // The identity may be an email in any letter case. It still resolves to the same username.
        var result = await TestHost.SignInAsync(api, "DENIZ@cyvitro.test", "Deniz-Parola-1");
        Assert.False(result.TwoFactorRequired);
        Assert.NotEmpty(result.Tokens!.AccessToken);
        Assert.NotEmpty(result.Tokens.RefreshToken);
        Assert.True(result.Tokens.AccessExpiresAt > DateTimeOffset.UtcNow);
        Assert.Equal("deniz", result.User!.Username);
        Assert.Equal(7, result.User.Level);

        var wrong = await Assert.ThrowsAsync<ApiException>(() => TestHost.SignInAsync(api, "deniz", "yanlis"));
        Assert.Equal(401, wrong.StatusCode);
        Assert.Equal("login_failed", wrong.Code);

        // A bootstrap token is single use. The second login with it is refused even though the
        // password is right.
        using var bootstrap = await api.BootstrapAsync();
        var token = JsonHelpers.StringOrEmpty(bootstrap.RootElement.GetProperty("bootstrap"), "bootstrap_token");
        await api.LoginAsync("deniz", "Deniz-Parola-1", token);
        var reused = await Assert.ThrowsAsync<ApiException>(() => api.LoginAsync("deniz", "Deniz-Parola-1", token));
        Assert.Equal("bootstrap_expired", reused.Code);
    }

    [Fact]
    public async Task TwoFactorRefusesAWrongCodeAndAcceptsTheRightOne()
    {
        using var api = TestHost.NewApiClient();
        // This account has two-factor on, so a correct password yields only a challenge token and
        // no tokens.
        var challenge = await TestHost.SignInAsync(api, "ece", "Ece-Parola-2");
        Assert.True(challenge.TwoFactorRequired);
        Assert.Null(challenge.Tokens);

        var wrong = await Assert.ThrowsAsync<ApiException>(() => api.VerifyTwoFactorAsync(challenge.ChallengeToken!, "000000"));
        Assert.Equal("two_factor_failed", wrong.Code);

        // A wrong code does not spend the challenge. The same challenge token still verifies with
        // the right code.
        var verified = await api.VerifyTwoFactorAsync(challenge.ChallengeToken!, "482913");
        Assert.NotEmpty(verified.Tokens!.AccessToken);
        Assert.Equal("ece", verified.User!.Username);
    }

    [Fact]
    public async Task WebSessionCarriesTheCodeOutsideTheUrlAndNeedsALiveToken()
    {
        using var api = TestHost.NewApiClient();
        var signedIn = await TestHost.SignInAsync(api, "deniz", "Deniz-Parola-1");
        var handoff = await api.CreateWebSessionAsync(signedIn.Tokens!.AccessToken);
        Assert.NotEmpty(handoff.Code);
        // The code is never part of ConsumeUrl and can be consumed once. It has to travel
        // separately from the URL.
        Assert.False(handoff.CodeInUrl);
        Assert.True(handoff.OneTime);
        Assert.DoesNotContain(handoff.Code, handoff.ConsumeUrl);
        Assert.Equal("/sosyal", handoff.Redirect);

        var refused = await Assert.ThrowsAsync<ApiException>(() => api.CreateWebSessionAsync("olmayan-token"));
        Assert.Equal(401, refused.StatusCode);
        Assert.Equal("invalid_or_expired_token", refused.Code);
    }
}
