/*
 * Runs DeviceApiClient against ServeOnce, which gives the code a URL, answers with the given
 * status and body, and hands back the request it received. These tests check paths, the body, the
 * bearer header and how error replies are turned into results. They also round-trip DeviceConfig
 * and its credential, and show a real MainForm to check that its first Shown pass takes the start
 * URL and slug from the server and saves them.
 */
using Velnevo.Windows;
using Xunit;
using static Velnevo.Tests.TestSupport;

namespace Velnevo.Tests;

public class DeviceTests
{
    private const string DeviceReply = """
        {"success":true,"message":"Device activated.","device":{"id":7,"restaurant_id":1,
         "restaurant_slug":"demo-diner","restaurant_name":"Demo Diner","name":"till","type":"windows",
         "credential":"secret-7"}}
        """;

    [Fact]
    public async Task ActivationPostsTheCodeAndReturnsTheDevice()
    {
        DeviceApiClient.ActivationResponse? response = null;
        // The trailing slash on the base URL still yields /api/devices/activate.
        var request = await ServeOnce(200, DeviceReply,
            async url => response = await new DeviceApiClient(url + "/").ActivateAsync("ABC-123-XYZ"));

        Assert.Equal("/api/devices/activate", request.Path);
        Assert.Contains("\"code\":\"ABC-123-XYZ\"", request.Body);
        Assert.Equal("secret-7", response!.device!.credential);
        Assert.Equal("Demo Diner", response.device.restaurant_name);
    }

    [Fact]
    public async Task ActivationErrorCarriesTheServersMessage()
    {
        Exception? error = null;
        await ServeOnce(404, """{"success":false,"message":"Invalid activation code."}""",
            async url => error = await Record.ExceptionAsync(() => new DeviceApiClient(url).ActivateAsync("WRONG")));

        // A 404 becomes an exception whose Message is the server's message field.
        Assert.Equal("Invalid activation code.", error!.Message);
    }

    [Fact]
    public async Task UnauthorizedHeartbeatReadsAsRevoked()
    {
        DeviceApiClient.HeartbeatResponse? response = null;
        var request = await ServeOnce(401, """{"message":"Unauthorized"}""",
            async url => response = await new DeviceApiClient(url).SendHeartbeatAsync(7, "stale"));

        Assert.Equal("/api/devices/7/heartbeat", request.Path);
        // A 401 comes back as an inactive heartbeat with a fixed message rather than as an
        // exception.
        Assert.False(response!.is_active);
        Assert.Equal("Device access has been revoked.", response.message);
    }

    [Fact]
    public async Task ConfigIsAskedForWithTheBearerCredential()
    {
        DeviceApiClient.ConfigResponse? response = null;
        var request = await ServeOnce(200, """{"success":true,"config":{"start_url":"http://127.0.0.1/demo/pos"}}""",
            async url => response = await new DeviceApiClient(url).GetConfigAsync(7, "secret-7"));

        Assert.Equal("/api/devices/7/config", request.Path);
        // The credential goes out as a bearer token.
        Assert.Equal("Bearer secret-7", request.Authorization);
        Assert.Equal("http://127.0.0.1/demo/pos", response!.config!.start_url);
    }

    [Fact]
    public void DeviceConfigAndCredentialRoundTrip()
    {
        new DeviceConfig { DeviceId = 7, RestaurantSlug = "demo-diner", RestaurantName = "Demo Diner" }.Save();
        DeviceConfig.StoreCredential("secret-7");

        var loaded = DeviceConfig.Load();
        Assert.True(loaded.IsActivated);
        Assert.Equal("Demo Diner", loaded.RestaurantName);
        Assert.True(DeviceConfig.HasCredential());
        Assert.Equal("secret-7", DeviceConfig.GetCredential());
        // The credential file must not hold the credential as plain text.
        Assert.DoesNotContain("secret-7", File.ReadAllText(AppDataFile("device.credential")));
    }

    [Fact]
    public async Task ShownWindowTakesTheStartUrlFromTheServer()
    {
        // Stored first so that DeviceConfig.HasCredential passes in MainForm_Shown.
        DeviceConfig.StoreCredential("secret-7");
        var device = new DeviceConfig { DeviceId = 7, RestaurantSlug = "old-slug" };
        var reply = """{"success":true,"config":{"start_url":"http://127.0.0.1/demo-diner/pos","base_url":"","restaurant_slug":"demo-diner"}}""";

        // The form is shown on a UI thread so that Shown is raised and its awaits resume there.
        var request = await ServeOnce(200, reply, url => OnUiThread(async () =>
        {
            var config = new AppConfig { BaseUrl = url, StartUrl = url + "/login", WindowState = "Normal" };
            using var window = new MainForm(config, device);
            window.Show();
            // Polls up to 300 × 50 ms, i.e. 15 s, until RefreshConfigAsync replaces the start URL.
            for (var i = 0; i < 300 && config.StartUrl == url + "/login"; i++)
            {
                await Task.Delay(50);
            }
            window.Close();
            // The server's empty base_url must leave the local one in place.
            Assert.Equal(url, config.BaseUrl);
            return 0;
        }));

        Assert.Equal("Bearer secret-7", request.Authorization);
        // Both changes must also have been written to disk, not only to the objects in memory.
        Assert.Contains("http://127.0.0.1/demo-diner/pos", File.ReadAllText(AppDataFile("config.json")));
        Assert.Equal("demo-diner", DeviceConfig.Load().RestaurantSlug);
    }
}
