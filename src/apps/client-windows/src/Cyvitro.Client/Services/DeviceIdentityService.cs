/*
 * Gives the client a device id and name that persist as JSON in device.json. GetOrCreate reads
 * that file, or writes a new identity when it is missing or unusable. Rename rewrites the file
 * with a new name under the same id.
 */
using System;
using System.IO;
using System.Text.Json;

namespace Cyvitro.Client.Services;

public sealed class DeviceIdentityService
{
    public Models.DeviceIdentity GetOrCreate()
    {
        AppPaths.Ensure();
        if (File.Exists(AppPaths.DeviceFile))
        {
            try
            {
                var model = JsonSerializer.Deserialize<DeviceFileModel>(File.ReadAllText(AppPaths.DeviceFile));
                if (model is not null && !string.IsNullOrWhiteSpace(model.device_id))
                {
                    return new(model.device_id, string.IsNullOrWhiteSpace(model.device_name) ? DefaultDeviceName() : model.device_name);
                }
            }
            catch (Exception ex)
            {
                // A corrupt or unreadable file is only logged; control then falls through, and a
                // newly generated id overwrites the file.
                AppLog.Write("Device file read failed: " + ex.Message);
            }
        }

        // New ids are "win_" followed by 32 lowercase hex digits from a GUID in format "N".
        var created = new DeviceFileModel("win_" + Guid.NewGuid().ToString("N"), DefaultDeviceName(), DateTimeOffset.UtcNow);
        Save(created);
        return new(created.device_id, created.device_name);
    }

    public Models.DeviceIdentity Rename(Models.DeviceIdentity current, string newName)
    {
        // A null or blank name falls back to "machine - user", and a longer name is cut to 120
        // characters; created_at is rewritten with the current time.
        var clean = (newName ?? string.Empty).Trim();
        if (clean.Length == 0) clean = DefaultDeviceName();
        if (clean.Length > 120) clean = clean[..120];
        Save(new DeviceFileModel(current.DeviceId, clean, DateTimeOffset.UtcNow));
        return current with { DeviceName = clean };
    }

    private static void Save(DeviceFileModel model)
    {
        AppPaths.Ensure();
        File.WriteAllText(AppPaths.DeviceFile, JsonSerializer.Serialize(model, new JsonSerializerOptions { WriteIndented = true }));
    }

    private static string DefaultDeviceName()
    {
        var machine = Environment.MachineName;
        var user = Environment.UserName;
        return machine + " - " + user;
    }

    /// <summary>
    /// The lowercase property names are the JSON keys in the file, so renaming them stops existing
    /// files from reading back.
    /// </summary>
    private sealed record DeviceFileModel(string device_id, string device_name, DateTimeOffset created_at);
}
