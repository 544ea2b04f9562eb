using Cyvitro.Client.Services;
using Xunit;

namespace Cyvitro.Client.Tests;

public class DeviceAndLogTests
{
    [Fact]
    public void DeviceIdentityIsKeptAndRenamedWithinItsRules()
    {
        var service = new DeviceIdentityService();
        var device = service.GetOrCreate();
        Assert.StartsWith("win_", device.DeviceId);
        Assert.Equal(device, service.GetOrCreate());

        Assert.Equal("Oyun Bilgisayarı", service.Rename(device, "  Oyun Bilgisayarı  ").DeviceName);
        Assert.Equal("Oyun Bilgisayarı", service.GetOrCreate().DeviceName);
        // A 200-character name is cut to 120 characters, not refused.
        Assert.Equal(120, service.Rename(device, new string('x', 200)).DeviceName.Length);
        // A blank name falls back to machine name and user name joined by " - ". Renaming never
        // changes the device id.
        var fallback = service.Rename(device, "   ");
        Assert.Equal(Environment.MachineName + " - " + Environment.UserName, fallback.DeviceName);
        Assert.Equal(device.DeviceId, service.GetOrCreate().DeviceId);
    }

    [Fact]
    public void LogLinesAreAppendedToTheClientLog()
    {
        AppLog.Write("ilk satır");
        AppLog.Write("ikinci satır");
        var log = File.ReadAllText(AppPaths.LogFile);
        // Ties AppPaths.Root to the XDG_DATA_HOME that TestHost points at DataRoot, so the log
        // lands in the temp tree.
        Assert.StartsWith(Path.Combine(TestHost.DataRoot, "Cyvitro", "Client"), AppPaths.Root);
        Assert.True(log.IndexOf("ilk satır", StringComparison.Ordinal) < log.IndexOf("ikinci satır", StringComparison.Ordinal));
    }
}
