using System;
using System.Linq;
using System.Text.RegularExpressions;

namespace Cyvitro.Client.Services;

public static class ProtocolRegistrationService
{
    /// <summary>
    /// Matching ignores case; \z pins the true end so a trailing newline fails, and the slug is a
    /// single segment without a slash.
    /// </summary>
    private static readonly Regex GameLaunchLink = new(@"^cyvitro://game/([^/]+)/launch\z", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    public static string? TryGetGameSlug(string[] args)
        => args.Select(TryGetGameSlug).FirstOrDefault(slug => slug is not null);

    public static string? TryGetGameSlug(string uri)
    {
        var match = GameLaunchLink.Match(uri ?? string.Empty);
        return match.Success ? Uri.UnescapeDataString(match.Groups[1].Value) : null;
    }
}
