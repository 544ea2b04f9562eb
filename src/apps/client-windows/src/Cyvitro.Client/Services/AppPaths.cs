/*
 * Builds every client file path under one per-user local application data folder; Ensure creates
 * the root and WebView2 folders before anything writes there.
 */
using System;
using System.IO;

namespace Cyvitro.Client.Services;

public static class AppPaths
{
    public static string Root { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Cyvitro",
        "Client");

    public static string DeviceFile => Path.Combine(Root, "device.json");

    public static string LogFile => Path.Combine(Root, "client.log");

    public static string GameLibraryFile => Path.Combine(Root, "game-library.json");

    public static string UpdatesDirectory => Path.Combine(Root, "updates");

    public static string WebViewData => Path.Combine(Root, "WebView2");

    /// <summary>
    /// Repeat calls are harmless because existing folders are left alone; the updates folder is not
    /// created here.
    /// </summary>
    public static void Ensure()
    {
        Directory.CreateDirectory(Root);
        Directory.CreateDirectory(WebViewData);
    }
}
