/*
 * Appends one timestamped line per call to the client log file, holding a single lock and making
 * sure the folder exists first.
 */
using System;
using System.IO;

namespace Cyvitro.Client.Services;

public static class AppLog
{
    private static readonly object Gate = new();

    public static void Write(string message)
    {
        lock (Gate)
        {
            AppPaths.Ensure();
            File.AppendAllText(AppPaths.LogFile, $"[{DateTimeOffset.Now:O}] {message}{Environment.NewLine}");
        }
    }
}
