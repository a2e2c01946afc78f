using System.Net;
using System.Net.Sockets;
using System.Text;
using Cylanex.Interop;
using Licensing;

namespace Cylanex.Tests;

public class WinEventHookTests
{
    private const uint Event = 3;
    private readonly List<(Win32.WinEventProc Proc, IntPtr Hook)> installed = [];
    private readonly List<IntPtr> delivered = [];
    private readonly List<IntPtr> unhooked = [];
    private Action<IntPtr> onDeliver = _ => { };
    private bool unhookWorks = true;

    private WinEventHookManager Manager() => new(
        (_, hwnd) => { delivered.Add(hwnd); onDeliver(hwnd); },
        (_, proc) => { var hook = (IntPtr)(100 + installed.Count); installed.Add((proc, hook)); return hook; },
        hook => { unhooked.Add(hook); return unhookWorks; },
        Event, Event);

    private void Fire(int install, IntPtr hwnd, int id = 0) =>
        installed[install].Proc(installed[install].Hook, Event, hwnd, id, 0, 0, 0);

    [Fact]
    public void Callbacks_of_an_old_install_are_dropped()
    {
        var manager = Manager();
        manager.Install();
        Assert.True(manager.IsActive);
        Fire(0, 1);
        manager.Uninstall();
        manager.Install();

        Fire(0, 2);
        installed[1].Proc(installed[0].Hook, Event, 3, 0, 0, 0, 0);
        Fire(1, 4);
        Assert.Equal([(IntPtr)1, 4], delivered);
    }

    [Fact]
    public void Queued_events_are_deduplicated_filtered_and_capped()
    {
        var manager = Manager();
        manager.Install();
        onDeliver = hwnd =>
        {
            if (hwnd != 1) return;
            Fire(0, 1);
            Fire(0, IntPtr.Zero);
            Fire(0, 2, id: 5);
            for (var i = 0; i < 300; i++) Fire(0, 1000 + i);
        };

        Fire(0, 1);

        Assert.Equal(WinEventHookManager.MaxQueuedEvents, delivered.Count);
        Assert.Single(delivered, (IntPtr)1);
        Assert.DoesNotContain((IntPtr)2, delivered);
    }

    [Fact]
    public void A_failed_unhook_is_retried_on_the_next_uninstall()
    {
        var manager = Manager();
        manager.Install();
        unhookWorks = false;
        manager.Uninstall();
        Assert.False(manager.IsActive);
        unhookWorks = true;
        manager.Uninstall();
        manager.Uninstall();
        Assert.Equal([(IntPtr)100, 100], unhooked);
    }

    [Fact]
    public void A_handler_exception_is_contained_and_later_events_still_arrive()
    {
        var manager = Manager();
        manager.Install();
        onDeliver = hwnd =>
        {
            if (hwnd != 1) return;
            Fire(0, 2);
            throw new InvalidOperationException();
        };

        Fire(0, 1);
        Fire(0, 1);
        Assert.Equal([(IntPtr)1, 2, 1, 2], delivered);
        Assert.Equal("{\"a\":\"1\"}", JsonFieldWriter.ToJson(("a", "1"), ("b", null)));
    }
}

public class VerifiedDownloaderTests
{
    [Fact]
    public async Task Only_the_release_index_is_checked_and_one_whose_signature_fails_is_refused()
    {
        int port;
        using (var probe = new TcpListener(IPAddress.Loopback, 0))
        {
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
        }
        var baseUrl = $"http://127.0.0.1:{port}/";
        using var listener = new HttpListener();
        listener.Prefixes.Add(baseUrl);
        listener.Start();
        var files = new Dictionary<string, string>
        {
            ["/asset.nupkg"] = "payload",
            ["/hex/releases.win.json"] = "{}",
            ["/hex/releases.win.json.sig"] = Convert.ToHexString(new byte[64]) + "\n",
            ["/text/releases.win.json"] = "{}",
            ["/text/releases.win.json.sig"] = "not hex",
        };
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                var context = await listener.GetContextAsync();
                var body = Encoding.UTF8.GetBytes(files.GetValueOrDefault(context.Request.Url!.AbsolutePath, ""));
                context.Response.StatusCode = files.ContainsKey(context.Request.Url.AbsolutePath) ? 200 : 404;
                await context.Response.OutputStream.WriteAsync(body);
                context.Response.Close();
            }
        });
        var headers = new Dictionary<string, string>();

        Assert.Equal("payload", Encoding.UTF8.GetString(
            await VerifiedDownloader.Instance.DownloadBytes(baseUrl + "asset.nupkg", headers, 1)));
        await Assert.ThrowsAsync<InvalidDataException>(() =>
            VerifiedDownloader.Instance.DownloadString(baseUrl + "hex/releases.win.json?arch=x64", headers, 1));
        await Assert.ThrowsAsync<InvalidDataException>(() =>
            VerifiedDownloader.Instance.DownloadBytes(baseUrl + "text/RELEASES.win.json", headers, 1));
    }
}
