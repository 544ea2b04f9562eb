/*
 * Treats an address as first-party HTTPS exactly when UpdateService's download check allows it,
 * and opens external links through the shell only when their scheme is https, logging and dropping
 * anything else.
 */
using System;
using System.Diagnostics;

namespace Cyvitro.Client.Services;

public static class TrustedNavigationPolicy
{
    public static bool IsCyvitroHttps(Uri uri) => UpdateService.IsAllowedDownloadUri(uri);

    public static bool IsCyvitroHttps(string address)
        => Uri.TryCreate(address, UriKind.Absolute, out var uri) && IsCyvitroHttps(uri);

    public static void OpenExternalHttps(Uri uri)
    {
        if (uri.Scheme != Uri.UriSchemeHttps)
        {
            AppLog.Write("External navigation dropped: " + uri.Scheme);
            return;
        }
        Process.Start(new ProcessStartInfo { FileName = uri.ToString(), UseShellExecute = true });
    }
}
