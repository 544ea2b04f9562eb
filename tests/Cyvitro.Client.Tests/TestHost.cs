using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using Cyvitro.Client.Models;
using Cyvitro.Client.Services;
using Cyvitro.Stubs.CyvitroApi;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Cyvitro.Client.Tests;

public static class TestHost
{
    public const int AccessLifetimeSeconds = 30;

    public static string ServerAddress { get; private set; } = string.Empty;

    public static string DataRoot { get; private set; } = string.Empty;

    /// <summary>
    /// Runs once when the test assembly loads, before any test. Process-wide environment variables
    /// and one shared server are why test parallelization is disabled.
    /// </summary>
    [ModuleInitializer]
    public static void Start()
    {
        var root = Directory.CreateTempSubdirectory("cyvitro-tests-").FullName;
        DataRoot = Directory.CreateDirectory(Path.Combine(root, "data")).FullName;
        // The client takes its data and credential paths from these variables, so each run writes
        // only into a fresh temp tree.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", DataRoot);
        Environment.SetEnvironmentVariable("CYVITRO_CREDENTIAL_DIR", Directory.CreateDirectory(Path.Combine(root, "credentials")).FullName);

        var seed = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "seed.json")))!;
        // A short access lifetime lets session tests get a near-expiry token right after sign-in.
        seed["access_lifetime_seconds"] = AccessLifetimeSeconds;
        var seedPath = Path.Combine(root, "seed.json");
        File.WriteAllText(seedPath, seed.ToJsonString());

        // Port 0 lets the OS pick a free port. The real address is read back from app.Urls after
        // start.
        var app = CyvitroApiStub.Build(["--urls", "http://127.0.0.1:0", "--seed", seedPath]);
        app.StartAsync().GetAwaiter().GetResult();
        ServerAddress = app.Urls.First();
        Environment.SetEnvironmentVariable("CYVITRO_API_URL", ServerAddress + "/api/v1/");
    }

    public static CyvitroApiClient NewApiClient() => new(new DeviceIdentityService().GetOrCreate());

    public static async Task<LoginResult> SignInAsync(CyvitroApiClient api, string identity, string password)
    {
        using var bootstrap = await api.BootstrapAsync();
        var token = JsonHelpers.StringOrEmpty(bootstrap.RootElement.GetProperty("bootstrap"), "bootstrap_token");
        return await api.LoginAsync(identity, password, token);
    }
}
