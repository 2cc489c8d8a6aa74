// Stand-in for the server's device API, which cannot be had here: a small console program on
// 127.0.0.1 serving activation, config and heartbeat with DeviceApiClient's fields.
// Usage: DeviceServer PORT CODE RESTAURANT [CODE RESTAURANT ...]
// Devices live in memory, so restarting the server revokes every device.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

// Parses the port and code/name pairs into restaurants, matched by code without regard to case,
// each with an Id and a lowercase hyphenated slug. Activation takes a trimmed code and stores a
// device under the next id with a random 64-hex-digit credential. Config and heartbeat return 401
// unless the Authorization header is that device's bearer credential.
var port = int.Parse(args[0]);
var restaurants = new Dictionary<string, (int Id, string Name, string Slug)>(StringComparer.OrdinalIgnoreCase);
for (var i = 1; i + 1 < args.Length; i += 2)
{
    restaurants[args[i]] = (restaurants.Count + 1, args[i + 1], Regex.Replace(args[i + 1].ToLowerInvariant(), "[^a-z0-9]+", "-").Trim('-'));
}
var devices = new ConcurrentDictionary<int, Device>();
var lastId = 0;
var baseUrl = $"http://127.0.0.1:{port}";

var app = WebApplication.Create();
app.Urls.Add(baseUrl);

// The credential must be the one handed out when that device was activated.
Device? Authorize(HttpRequest request, int id) =>
    devices.TryGetValue(id, out var device) && request.Headers.Authorization == $"Bearer {device.Credential}" ? device : null;

app.MapPost("/api/devices/activate", (ActivationRequest request) =>
{
    if (string.IsNullOrWhiteSpace(request.code) || !restaurants.TryGetValue(request.code.Trim(), out var restaurant))
    {
        return Results.Json(new { success = false, message = "Invalid activation code." }, statusCode: 404);
    }
    var id = Interlocked.Increment(ref lastId);
    var device = new Device(id, request.device_name ?? request.device_info?.hostname ?? $"Device {id}", restaurant,
        Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant());
    devices[id] = device;
    return Results.Json(new
    {
        success = true,
        message = "Device activated.",
        device = new
        {
            id, restaurant_id = restaurant.Id, restaurant_slug = restaurant.Slug, restaurant_name = restaurant.Name,
            name = device.Name, type = "windows", credential = device.Credential, activated_at = DateTime.UtcNow.ToString("o")
        }
    });
});

app.MapGet("/api/devices/{id:int}/config", (int id, HttpRequest http) =>
{
    if (Authorize(http, id) is not { } device) return Results.Json(new { success = false, message = "Unauthorized" }, statusCode: 401);
    return Results.Json(new
    {
        success = true,
        device = new { id, name = device.Name, type = "windows", restaurant_slug = device.Restaurant.Slug, restaurant_name = device.Restaurant.Name },
        config = new { start_url = $"{baseUrl}/{device.Restaurant.Slug}/pos", base_url = baseUrl, restaurant_slug = device.Restaurant.Slug }
    });
});

app.MapPost("/api/devices/{id:int}/heartbeat", (int id, HttpRequest http) =>
    Authorize(http, id) is null
        ? Results.Json(new { success = false, is_active = false, message = "Unauthorized" }, statusCode: 401)
        : Results.Json(new { success = true, is_active = true, message = (string?)null }));

app.Run();

record DeviceInfo(string? hostname, string? os_version, string? app_version);
record ActivationRequest(string? code, string? device_name, DeviceInfo? device_info);
record Device(int Id, string Name, (int Id, string Name, string Slug) Restaurant, string Credential);
