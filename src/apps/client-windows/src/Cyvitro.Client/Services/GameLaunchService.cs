/*
 * Starts a game from a launch contract in one of two ways. A native game's state is resolved again
 * through GameLibraryService and its linked executable is run directly. Any other launch type
 * hands the contract's deep link to the Windows shell. Refusals surface as
 * InvalidOperationException carrying a user-facing status message.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using Cyvitro.Client.Models;

namespace Cyvitro.Client.Services;

public sealed class GameLaunchService
{
    private readonly GameLibraryService _library;

    public GameLaunchService(GameLibraryService library) => _library = library;

    public async Task LaunchAsync(LaunchContract contract, LocalGameState state)
    {
        // When the contract is allowed but the state is not ready, the state's own status text
        // becomes the message; otherwise the generic denial text is used.
        if (!contract.Allowed || !state.ReadyToLaunch)
            throw new InvalidOperationException(contract.Allowed ? state.Status : "Bu oyun için başlatma izni verilmedi.");

        if (GameLibraryService.IsNative(contract))
        {
            // The caller's state may be stale, so the mapping is re-read and the executable
            // rehashed right before starting it.
            var current = await _library.ResolveAsync(contract);
            if (!current.ReadyToLaunch || current.Mapping is null)
                throw new InvalidOperationException(current.Status);
            Process.Start(new ProcessStartInfo
            {
                FileName = current.Mapping.ExecutablePath,
                WorkingDirectory = current.InstallLocation,
                UseShellExecute = false
            });
            AppLog.Write("Native game started: " + contract.Game.Slug);
            return;
        }

        // Any absolute URI passes except one using the cyvitro scheme, so the client never reopens
        // its own protocol; the shell then opens the link with whatever handler is registered.
        if (!Uri.TryCreate(contract.DeepLink, UriKind.Absolute, out var link) || link.Scheme.Equals("cyvitro", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Bu oyunun başlatma bağlantısı geçersiz.");
        Process.Start(new ProcessStartInfo { FileName = contract.DeepLink, UseShellExecute = true });
        AppLog.Write("Game handed to Windows: " + contract.Game.Slug + " (" + contract.LaunchType + ")");
    }
}
