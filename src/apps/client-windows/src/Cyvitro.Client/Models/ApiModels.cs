/*
 * Positional records carry game, launch, local-state, token, user, login and web-handoff data,
 * alongside one mutable class for a local game mapping. None of these types holds logic beyond
 * RemoteGame's text form.
 */
namespace Cyvitro.Client.Models;

public sealed record RemoteGame(long Id, string Name, string Slug)
{
    /// <summary>
    /// Any string conversion of a RemoteGame, such as interpolation, yields only its name rather
    /// than the default record text listing every member.
    /// </summary>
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

/// <summary>
/// Unlike the records, every property here is settable, and each string starts empty rather than
/// null.
/// </summary>
public sealed class LocalGameMapping
{
    public string GameSlug { get; set; } = string.Empty;

    public string ProfileKey { get; set; } = string.Empty;

    public string LaunchType { get; set; } = string.Empty;

    public string ExecutablePath { get; set; } = string.Empty;

    public string ExecutableSha256 { get; set; } = string.Empty;

    public string ExternalAppId { get; set; } = string.Empty;

    /// <summary>
    /// A new mapping gets the UTC time of its construction unless a caller sets another value.
    /// </summary>
    public DateTimeOffset LinkedAt { get; set; } = DateTimeOffset.UtcNow;
}

public sealed record LocalGameState(
    bool Installed,
    bool ReadyToLaunch,
    string Source,
    string Status,
    string InstallLocation,
    LocalGameMapping? Mapping);

public sealed record TokenSet(
    string AccessToken,
    string RefreshToken,
    DateTimeOffset AccessExpiresAt,
    DateTimeOffset RefreshExpiresAt,
    long SessionId,
    string DeviceId);

public sealed record UserSummary(
    long Id,
    string Username,
    string Email,
    string Role,
    string AccountType,
    string? Avatar,
    int Level,
    int Xp);

/// <summary>
/// The record does not tie TwoFactorRequired to which of the nullable members are set.
/// </summary>
public sealed record LoginResult(
    bool TwoFactorRequired,
    string? ChallengeToken,
    TokenSet? Tokens,
    UserSummary? User,
    string Message);

public sealed record WebSessionHandoff(
    string Code,
    string ConsumeUrl,
    string Redirect,
    int ExpiresIn,
    bool OneTime,
    bool CodeInUrl);
