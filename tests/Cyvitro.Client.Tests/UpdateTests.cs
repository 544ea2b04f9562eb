using System.Text.Json;
using Cyvitro.Client.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Xunit;

namespace Cyvitro.Client.Tests;

public class UpdateTests : IAsyncLifetime
{
    private const string Sha256 = "405c89557ee8b6e23647213d2153dd87ffa51e2eca547f2cd0fd339d975f080d";
    /// <summary>
    /// This is a separate local server whose /alpha.json returns whatever _manifest holds, so each
    /// case can serve its own manifest.
    /// </summary>
    private readonly WebApplication _manifestServer = WebApplication.Create(["--urls", "http://127.0.0.1:0"]);
    private string _manifest = string.Empty;

    public async Task InitializeAsync()
    {
        _manifestServer.MapGet("/alpha.json", () => Results.Text(_manifest, "application/json"));
        await _manifestServer.StartAsync();
    }

    public async Task DisposeAsync() => await _manifestServer.DisposeAsync();

    [Fact]
    public async Task ANewerAlphaManifestGivesTheRelease()
    {
        // This case reads the manifest from the API test host, not the local manifest server.
        Environment.SetEnvironmentVariable("CYVITRO_UPDATE_MANIFEST_URL", TestHost.ServerAddress + "/download/windows/alpha.json");
        using var updates = new UpdateService();
        var release = await updates.CheckAsync();
        Assert.NotNull(release);
        Assert.Equal("0.20.0-alpha.11", release.Version);
        Assert.Equal(new Uri("https://cyvitro.com/download/windows/CyvitroSetup-0.20.0-alpha.11-win-x64.exe"), release.InstallerUri);
        Assert.Equal(Sha256, release.Sha256);
        Assert.Equal(84213760, release.SizeBytes);
        Assert.Equal("Oyun kitaplığı ve oturum yenileme düzeltmeleri.", release.Notes);
    }

    [Fact]
    public async Task TheSameAnOlderOrAMissingManifestGivesNoRelease()
    {
        using var updates = new UpdateService();
        // A manifest with the same version is not an update. Only a strictly newer version is.
        Assert.Null(await CheckAsync(updates, Manifest(version: UpdateService.CurrentVersion)));
        Assert.Null(await CheckAsync(updates, Manifest(version: "0.19.4")));
        // This route is not mapped, so the server answers 404. A missing manifest gives null, not
        // an exception.
        Environment.SetEnvironmentVariable("CYVITRO_UPDATE_MANIFEST_URL", _manifestServer.Urls.First() + "/yok.json");
        Assert.Null(await updates.CheckAsync());
    }

    [Fact]
    public async Task AManifestBreakingARuleIsRefused()
    {
        using var updates = new UpdateService();
        // Each line breaks exactly one rule: a wrong channel, a host outside cyvitro.com, plain
        // http, a malformed hash, a size far too small or above the cap (701 MiB here), and a
        // version with two parts.
        await Assert.ThrowsAsync<InvalidDataException>(() => CheckAsync(updates, Manifest(channel: "beta")));
        await Assert.ThrowsAsync<InvalidDataException>(() => CheckAsync(updates, Manifest(installer: "https://indir.example.test/CyvitroSetup.exe")));
        await Assert.ThrowsAsync<InvalidDataException>(() => CheckAsync(updates, Manifest(installer: "http://cyvitro.com/CyvitroSetup.exe")));
        await Assert.ThrowsAsync<InvalidDataException>(() => CheckAsync(updates, Manifest(sha256: "abc123")));
        await Assert.ThrowsAsync<InvalidDataException>(() => CheckAsync(updates, Manifest(size: 100)));
        await Assert.ThrowsAsync<InvalidDataException>(() => CheckAsync(updates, Manifest(size: 701L * 1024 * 1024)));
        await Assert.ThrowsAsync<InvalidDataException>(() => CheckAsync(updates, Manifest(version: "1.0")));
    }

    [Fact]
    public void AFinalReleaseComesAfterItsPrereleases()
    {
        // Prerelease numbers compare as numbers, so alpha.9 sorts before alpha.10 even though it
        // would sort after as text. A version without a suffix sorts after its prereleases.
        Assert.True(UpdateService.CompareVersion("0.20.0", "0.20.0-alpha.10") > 0);
        Assert.True(UpdateService.CompareVersion("0.20.0-alpha.9", "0.20.0-alpha.10") < 0);
        Assert.True(UpdateService.CompareVersion("0.21.0-alpha.1", "0.20.0") > 0);
        Assert.Equal(0, UpdateService.CompareVersion("0.20.0-alpha.10", "0.20.0-alpha.10"));
    }

    [Fact]
    public async Task InstallingIsRefusedWhileNoSignerIsPinned()
    {
        using var updates = new UpdateService();
        var release = new UpdateRelease("0.20.0-alpha.11", new Uri("https://cyvitro.com/CyvitroSetup.exe"), Sha256, 84213760, string.Empty);
        // With no signer pinned, download throws and running the installer returns false, even for
        // a well-formed release.
        Assert.False(UpdateService.CanInstallSignedUpdates);
        await Assert.ThrowsAsync<InvalidOperationException>(() => updates.DownloadAndVerifyAsync(release));
        Assert.False(UpdateService.RunVerifiedInstaller(Path.Combine(AppPaths.UpdatesDirectory, "CyvitroSetup.exe"), release));
    }

    /// <summary>
    /// The manifest URL is a process-wide variable. Swapping it per call relies on tests not
    /// running in parallel.
    /// </summary>
    private Task<UpdateRelease?> CheckAsync(UpdateService updates, string manifest)
    {
        _manifest = manifest;
        Environment.SetEnvironmentVariable("CYVITRO_UPDATE_MANIFEST_URL", _manifestServer.Urls.First() + "/alpha.json");
        return updates.CheckAsync();
    }

    /// <summary>
    /// The defaults form a valid, newer alpha manifest. Each refusal case overrides exactly one
    /// field.
    /// </summary>
    private static string Manifest(
        string channel = "alpha",
        string version = "0.20.0-alpha.11",
        string installer = "https://www.cyvitro.com/download/windows/CyvitroSetup.exe",
        string sha256 = Sha256,
        long size = 84213760)
        => JsonSerializer.Serialize(new { channel, version, installer_url = installer, sha256, size_bytes = size, notes = "Notlar" });
}
