namespace Cyvitro.Client.Models;

public sealed record RemoteGame(long Id, string Name, string Slug)
{
    public override string ToString() => Name;
}

public sealed record LaunchContract(
    bool Allowed,
    string RequestId,
    RemoteGame Game,
    string LaunchType,
    string ProfileKey,
    string ExternalAppId,
    string DeepLink,
    string BuildVersion,
    string DownloadUrl,
    bool ConfirmationRequired);

public sealed class LocalGameMapping
{
    public string GameSlug { get; set; } = string.Empty;

    public string ProfileKey { get; set; } = string.Empty;

    public string LaunchType { get; set; } = string.Empty;

    public string ExecutablePath { get; set; } = string.Empty;

    public string ExecutableSha256 { get; set; } = string.Empty;

    public string ExternalAppId { get; set; } = string.Empty;

    public DateTimeOffset LinkedAt { get; set; } = DateTimeOffset.UtcNow;
}

public sealed record LocalGameState(
    bool Installed,
    bool ReadyToLaunch,
    string Source,
    string Status,
    string InstallLocation,
    LocalGameMapping? Mapping);
