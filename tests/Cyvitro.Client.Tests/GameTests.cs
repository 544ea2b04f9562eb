using Cyvitro.Client.Models;
using Cyvitro.Client.Services;
using Xunit;

namespace Cyvitro.Client.Tests;

public class GameTests
{
    private const string NativeSlug = "yildiz-atlasi";

    [Fact]
    public void DeepLinksGiveTheUnescapedSlug()
    {
        // The scheme matches in any letter case and the slug comes back percent-decoded. The link
        // may be any argument, not only the first.
        Assert.Equal("yildiz atlasi", ProtocolRegistrationService.TryGetGameSlug(["--minimized", "CYVITRO://game/yildiz%20atlasi/launch"]));
        Assert.Equal("kum-saati", ProtocolRegistrationService.TryGetGameSlug("cyvitro://game/kum-saati/launch"));
        // Extra path segments, an empty slug and a non-cyvitro scheme all give null rather than a
        // partial match.
        Assert.Null(ProtocolRegistrationService.TryGetGameSlug(["cyvitro://game/kum-saati/launch/x"]));
        Assert.Null(ProtocolRegistrationService.TryGetGameSlug("cyvitro://game//launch"));
        Assert.Null(ProtocolRegistrationService.TryGetGameSlug("https://cyvitro.com/game/kum-saati/launch"));
    }

    [Fact]
    public void OnlyDefaultPortHttpsCyvitroPagesAreTrusted()
    {
        // The bare host and www both pass. Plain http, a lookalike host suffix, an explicit port,
        // user info or a missing scheme all fail.
        Assert.True(TrustedNavigationPolicy.IsCyvitroHttps("https://www.cyvitro.com/sosyal"));
        Assert.True(TrustedNavigationPolicy.IsCyvitroHttps(new Uri("https://cyvitro.com/client-oturum.php")));
        Assert.False(TrustedNavigationPolicy.IsCyvitroHttps("http://cyvitro.com/sosyal"));
        Assert.False(TrustedNavigationPolicy.IsCyvitroHttps("https://cyvitro.com.evil.test/sosyal"));
        Assert.False(TrustedNavigationPolicy.IsCyvitroHttps("https://cyvitro.com:8443/sosyal"));
        Assert.False(TrustedNavigationPolicy.IsCyvitroHttps("https://kullanici@cyvitro.com/sosyal"));
        Assert.False(TrustedNavigationPolicy.IsCyvitroHttps("cyvitro.com/sosyal"));
    }

    [Fact]
    public async Task GameStateFollowsTheLinkedExecutable()
    {
        using var api = TestHost.NewApiClient();
        var library = new GameLibraryService();
        var contract = await api.GetGameClientProfileAsync(NativeSlug);
        Assert.True(contract.Allowed);
        Assert.Equal("native", contract.LaunchType);
        Assert.Equal("cyvitro://game/" + NativeSlug + "/launch", contract.DeepLink);

        var executable = NewExecutable("exit 0");
        // A link saved under a different slug must not make this contract resolve as installed.
        await library.LinkNativeExecutableAsync(contract with { Game = contract.Game with { Slug = "baska-oyun" } }, executable);
        var unlinked = await library.ResolveAsync(contract);
        Assert.False(unlinked.Installed);
        Assert.False(unlinked.ReadyToLaunch);
        Assert.Null(unlinked.Mapping);

        await library.LinkNativeExecutableAsync(contract, executable);
        var linked = await library.ResolveAsync(contract);
        Assert.True(linked.ReadyToLaunch);
        Assert.Equal(Path.GetDirectoryName(executable), linked.InstallLocation);
        Assert.Equal(contract.ProfileKey, linked.Mapping!.ProfileKey);
        Assert.Contains(NativeSlug, File.ReadAllText(AppPaths.GameLibraryFile));

        // After any edit the game still counts as installed but is no longer ready, so the file's
        // content is checked again on every resolve.
        File.AppendAllText(executable, "# değişti\n");
        var changed = await library.ResolveAsync(contract);
        Assert.True(changed.Installed);
        Assert.False(changed.ReadyToLaunch);

        File.Delete(executable);
        Assert.False((await library.ResolveAsync(contract)).Installed);

        // A steam game is ready without any linked executable.
        var steam = await library.ResolveAsync(await api.GetGameClientProfileAsync("bosluk-savaslari"));
        Assert.True(steam.ReadyToLaunch);
        Assert.Equal("steam", steam.Source);
    }

    [Fact]
    public async Task LaunchStartsTheVerifiedExecutableAndRefusesWhatIsNotReady()
    {
        using var api = TestHost.NewApiClient();
        var library = new GameLibraryService();
        var launcher = new GameLaunchService(library);
        var signedIn = await TestHost.SignInAsync(api, "deniz", "Deniz-Parola-1");
        var token = signedIn.Tokens!.AccessToken;

        var contract = await api.GetLaunchContractAsync(NativeSlug, token);
        Assert.True(contract.Allowed);
        Assert.NotEmpty(contract.RequestId);
        Assert.True(contract.ConfirmationRequired);
        var executable = NewExecutable("echo started > launched.txt");
        await library.LinkNativeExecutableAsync(contract, executable);
        var state = await library.ResolveAsync(contract);
        await launcher.LaunchAsync(contract, state);
        // The script writes a relative path, so finding the marker here shows the game runs with
        // its own folder as working directory.
        var marker = Path.Combine(Path.GetDirectoryName(executable)!, "launched.txt");
        // LaunchAsync does not wait for the process, so this polls up to 100 × 100 ms = 10 s for
        // the marker.
        for (var i = 0; i < 100 && !File.Exists(marker); i++) await Task.Delay(100);
        Assert.True(File.Exists(marker));
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => launcher.LaunchAsync(contract with { Allowed = false }, state));
        Assert.Equal("Bu oyun için başlatma izni verilmedi.", refused.Message);

        // The state resolved before the edit is reused here, so the launcher must recheck the file
        // itself rather than trust the state it is given.
        File.AppendAllText(executable, "# değişti\n");
        await Assert.ThrowsAsync<InvalidOperationException>(() => launcher.LaunchAsync(contract, state));

        var steam = await api.GetLaunchContractAsync("bosluk-savaslari", token);
        Assert.Equal("steam://rungameid/480", steam.DeepLink);
        var loop = steam with { DeepLink = "cyvitro://game/bosluk-savaslari/launch" };
        await Assert.ThrowsAsync<InvalidOperationException>(async () => await launcher.LaunchAsync(loop, await library.ResolveAsync(loop)));

        var notReady = await Assert.ThrowsAsync<ApiException>(() => api.GetLaunchContractAsync("kum-saati", token));
        Assert.Equal(409, notReady.StatusCode);
        Assert.Equal("game_client_not_ready", notReady.Code);
        Assert.Equal(401, (await Assert.ThrowsAsync<ApiException>(() => api.GetLaunchContractAsync(NativeSlug, "olmayan-token"))).StatusCode);
    }

    /// <summary>
    /// The ".exe" is a shell script with a shebang and the user execute bit. SetUnixFileMode throws
    /// on Windows, so these tests need a Unix host.
    /// </summary>
    private static string NewExecutable(string command)
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory("cyvitro-game-").FullName, "game.exe");
        File.WriteAllText(path, "#!/bin/sh\n" + command + "\n");
        File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        return path;
    }
}
