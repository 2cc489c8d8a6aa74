using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using System.Windows.Forms;
using Velnevo.Windows;
using Xunit;

// The tests share CUPS queues and the settings folder, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Velnevo.Tests;

static class TestSupport
{
    /// <summary>
    /// Points the user's settings and data folders at a fresh temporary folder before any code
    /// reads them, so config.json, device.json and the credential never touch the real ones.
    /// </summary>
    [ModuleInitializer]
    public static void IsolateUserFolders()
    {
        var root = Path.Combine(Path.GetTempPath(), "velnevo-tests-" + Guid.NewGuid().ToString("N"));
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(root, "config"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(root, "data"));
    }

    public static string AppDataFile(string name) => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SolsaVik", name);

    public static string Run(string command, string arguments)
    {
        using var process = Process.Start(new ProcessStartInfo(command, arguments)
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true
        })!;
        var output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
        process.WaitForExit();
        return output;
    }

    /// <summary>
    /// Mono posts every window's awaits to the first thread that used Windows Forms, so all
    /// windows live on this one thread with its message loop.
    /// </summary>
    private static readonly Lazy<Control> UiThread = new(() =>
    {
        var ready = new TaskCompletionSource<Control>();
        var thread = new Thread(() =>
        {
            var invoker = new Control();
            invoker.CreateControl();
            ready.SetResult(invoker);
            Application.Run();
        }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return ready.Task.Result;
    });

    /// <summary>Runs the work on the windows' thread and waits for it there.</summary>
    public static Task<T> OnUiThread<T>(Func<Task<T>> work)
    {
        var result = new TaskCompletionSource<T>();
        UiThread.Value.BeginInvoke(new Action(async () =>
        {
            try { result.SetResult(await work()); }
            catch (Exception ex) { result.SetException(ex); }
        }));
        return result.Task;
    }

    /// <summary>
    /// Hands each message to a new, unshown MainForm in turn, as the page would, and returns its
    /// replies.
    /// </summary>
    public static Task<string?[]> SendToWindow(AppConfig config, params string[] messages) => OnUiThread(async () =>
    {
        using var window = new MainForm(config, new DeviceConfig());
        var replies = new List<string?>();
        foreach (var message in messages)
        {
            replies.Add(await window.HandleWebMessageAsync(message));
        }
        return replies.ToArray();
    });

    /// <summary>Sends a small text file to a CUPS queue under the given job title.</summary>
    public static void SubmitJob(string queue, string title)
    {
        var file = Path.GetTempFileName();
        File.WriteAllText(file, "test page\n");
        Run("lp", $"-d {queue} -t {title} {file}");
    }

    /// <summary>
    /// Opens a listener on 127.0.0.1 that answers the first request with the given status and
    /// body, runs the call against it, and returns the request as the server saw it.
    /// </summary>
    public static async Task<(string Path, string? Authorization, string Body)> ServeOnce(
        int status, string reply, Func<string, Task> call)
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();

        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        var served = Task.Run(async () =>
        {
            var context = await listener.GetContextAsync();
            var body = new StreamReader(context.Request.InputStream).ReadToEnd();
            var bytes = Encoding.UTF8.GetBytes(reply);
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
            return (context.Request.Url!.AbsolutePath, context.Request.Headers["Authorization"], body);
        });
        await call($"http://127.0.0.1:{port}");
        Assert.True(await Task.WhenAny(served, Task.Delay(10_000)) == served, "no request reached the server");
        return await served;
    }
}
