/*
 * Keeps a JSON file linking each game slug to a local executable path and its SHA-256, and turns a
 * launch contract into a LocalGameState. A non-native contract is answered from the contract
 * alone. A native one is looked up by slug, checked for existence and rehashed against the stored
 * digest. LinkNativeExecutableAsync replaces any earlier link for the slug and rewrites the whole
 * file, while LoadAsync treats a missing or unreadable file as an empty library.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using Cyvitro.Client.Models;

namespace Cyvitro.Client.Services;

public sealed class GameLibraryService
{
    private const string NativeSource = "Windows";

    /// <summary>
    /// Native checks run in order: no link, file missing, hash changed (first flag true, not
    /// ready), then ready with the executable's folder as install location.
    /// </summary>
    public async Task<LocalGameState> ResolveAsync(LaunchContract contract)
    {
        if (!IsNative(contract))
        {
            return contract.Allowed
                ? new LocalGameState(true, true, contract.LaunchType, contract.Game.Name + " " + contract.LaunchType + " üzerinden açılacak.", string.Empty, null)
                : new LocalGameState(false, false, contract.LaunchType, "Bu oyun için başlatma izni verilmedi.", string.Empty, null);
        }

        var mapping = (await LoadAsync()).FirstOrDefault(m => m.GameSlug.Equals(contract.Game.Slug, StringComparison.OrdinalIgnoreCase));
        if (mapping is null)
            return new LocalGameState(false, false, NativeSource, "Oyun dosyası bu bilgisayarda henüz eşleştirilmedi.", string.Empty, null);
        if (!File.Exists(mapping.ExecutablePath))
            return new LocalGameState(false, false, NativeSource, "Eşleştirilen oyun dosyası bulunamadı: " + mapping.ExecutablePath, string.Empty, mapping);

        var folder = Path.GetDirectoryName(mapping.ExecutablePath) ?? string.Empty;
        // Hex comparison ignores case, so an uppercase stored digest still matches the lowercase
        // one HashFileAsync returns; a mismatch stays unready until the file is linked again,
        // which stores the new hash.
        if (!string.Equals(await HashFileAsync(mapping.ExecutablePath), mapping.ExecutableSha256, StringComparison.OrdinalIgnoreCase))
            return new LocalGameState(true, false, NativeSource, "Oyun dosyası eşleştirmeden sonra değişmiş; yeniden doğrulanmalı.", folder, mapping);
        return new LocalGameState(true, true, NativeSource, "Oyun başlatmaya hazır.", folder, mapping);
    }

    public async Task LinkNativeExecutableAsync(LaunchContract contract, string path)
    {
        var fullPath = Path.GetFullPath(path);
        var mappings = await LoadAsync();
        // Dropping every existing entry for the slug (case-insensitive) keeps at most one link per
        // game; hashing below opens the file, so a nonexistent path throws before anything is
        // written.
        mappings.RemoveAll(m => m.GameSlug.Equals(contract.Game.Slug, StringComparison.OrdinalIgnoreCase));
        mappings.Add(new LocalGameMapping
        {
            GameSlug = contract.Game.Slug,
            ProfileKey = contract.ProfileKey,
            LaunchType = contract.LaunchType,
            ExecutablePath = fullPath,
            ExecutableSha256 = await HashFileAsync(fullPath),
            ExternalAppId = contract.ExternalAppId
        });
        AppPaths.Ensure();
        await File.WriteAllTextAsync(AppPaths.GameLibraryFile, JsonSerializer.Serialize(mappings, new JsonSerializerOptions { WriteIndented = true }));
        AppLog.Write("Native game linked: " + contract.Game.Slug);
    }

    internal static bool IsNative(LaunchContract contract)
        => contract.LaunchType.Equals("native", StringComparison.OrdinalIgnoreCase);

    private static async Task<List<LocalGameMapping>> LoadAsync()
    {
        // A corrupt file is logged and read as empty, so the next link call overwrites it with
        // only the new entry.
        if (!File.Exists(AppPaths.GameLibraryFile)) return new List<LocalGameMapping>();
        try
        {
            return JsonSerializer.Deserialize<List<LocalGameMapping>>(await File.ReadAllTextAsync(AppPaths.GameLibraryFile)) ?? new List<LocalGameMapping>();
        }
        catch (Exception ex)
        {
            AppLog.Write("Game library read failed: " + ex.Message);
            return new List<LocalGameMapping>();
        }
    }

    /// <summary>
    /// Streams the whole file through SHA-256 and returns 64 lowercase hex characters, the form
    /// stored in ExecutableSha256.
    /// </summary>
    private static async Task<string> HashFileAsync(string path)
    {
        await using var stream = File.OpenRead(path);
        return Convert.ToHexString(await SHA256.HashDataAsync(stream)).ToLowerInvariant();
    }
}
