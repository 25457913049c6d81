/*
 * Drives the launcher's window with xdotool and checks what it saves or starts. WithWindow starts
 * a fresh copy, waits for its window and hands the test a click function that takes a zone's
 * coordinates, then kills the launcher. StartGame clicks START and reads the log in which each run
 * leaves a cwd line. The tests write modes.txt, routes.txt and settings.txt beforehand to choose
 * what is started.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

// The launcher's own window, clicked with xdotool at the centres of the zones
// that PlaceZones sets. The site stand-in (stubs/site.py) is running.
public class WindowTests
{
    const string Next = "243 457", Full = "347 457", Start = "537 441";

    static void WithWindow(string dir, Action<Func<string, string>> clicks)
    {
        using Process launcher = Exe.Start(dir);
        try
        {
            // --sync waits until a window with this title exists; the first id listed is used.
            string id = Exe.Tool("xdotool", "search", "--sync", "--name", "Darkeden Oldschool").Split('\n')[0];
            clicks(zone =>
            {
                string[] xy = zone.Split(' ');
                return Exe.Tool("xdotool", "mousemove", "--window", id, xy[0], xy[1], "click", "1");
            });
        }
        finally { launcher.Kill(); launcher.WaitForExit(); }
    }

    static string Text(string dir, string name)
    {
        string path = Path.Combine(dir, name);
        // A file not yet written reads as empty, so polling can begin before the launcher writes
        // it.
        return File.Exists(path) ? File.ReadAllText(path) : "";
    }

    [Fact]
    public void The_screen_mode_clicks_are_kept_in_settings()
    {
        string dir = Exe.FreshCopy();
        Exe.Write(dir, "launcher/modes.txt", "Small|s1|s2\nLarge|l1|l2\nWrong|w 1|w2\n");
        WithWindow(dir, click =>
        {
            click(Next);
            click(Next);   // two modes only: back to the first
            click(Next);
            // Three clicks on Next end on the second mode; Full turns fullscreen from its default
            // of 1 to 0.
            click(Full);
            // Waiting for the saved value makes sure the file was written before the launcher is
            // killed.
            Assert.True(Exe.Within(10, () => Text(dir, "launcher/settings.txt").Contains("fullscreen=0")));
        });
        Assert.Equal(new[] { "mode=1", "fullscreen=0", "routepick=0" }, File.ReadAllLines(Path.Combine(dir, "launcher/settings.txt")));
    }

    // START clicked until the update check has ended and the stand-ins have
    // run as many times as expected.
    static string[] StartGame(string dir, int runs)
    {
        // Each run leaves one cwd= line in the log, so counting those lines counts runs.
        int Runs() => Text(dir, "stubs.log").Split("cwd=").Length - 1;
        // START is clicked only while nothing has run yet, so repeated clicks do not start extra
        // runs.
        WithWindow(dir, click => Assert.True(Exe.Within(30, () => { if (Runs() == 0) click(Start); return Runs() >= runs; })));
        Assert.Equal(runs, Runs());
        return Text(dir, "stubs.log").Split('\n');
    }

    [Fact]
    public void Start_runs_the_windows_client_with_the_picked_mode_and_route()
    {
        string dir = Exe.FreshCopy();
        Directory.CreateDirectory(Path.Combine(dir, "Client"));
        File.Copy(Path.Combine(Exe.Stubs, "DarkEden.exe"), Path.Combine(dir, "Client", "DarkEden.exe"));
        Exe.Write(dir, "launcher/modes.txt", "Small|s1|s2\nLarge|l1|l2\n");
        Exe.Write(dir, "launcher/settings.txt", "mode=1\nfullscreen=0\n");
        string[] log = StartGame(dir, 1);
        // mode=1 picks the second mode, and fullscreen=0 takes its first argument; the second run,
        // with mode=0 and fullscreen=1, gives s2.
        Assert.Equal("DarkEden.exe l1", log[0]);
        Assert.Equal("cwd=" + Path.Combine(dir, "Client"), log[1]);
        Assert.Contains("DARKEDEN_LOGIN_SERVER=play.game-site.example", log);
        Assert.DoesNotContain(log, l => l.StartsWith("DARKEDEN_ROUTE_HOST") || l.StartsWith("DARKEDEN_STRETCH"));

        // Deleting the log restarts the run count for the second start.
        File.Delete(Path.Combine(dir, "stubs.log"));
        Exe.Write(dir, "launcher/routes.txt", "Direct||0\nEurope|localhost|0\n");
        // routepick=2 picks the second route, so its host becomes both the login server and the
        // route host.
        Exe.Write(dir, "launcher/settings.txt", "mode=0\nfullscreen=1\nroutepick=2\n");
        log = StartGame(dir, 1);
        Assert.Equal("DarkEden.exe s2", log[0]);
        Assert.Contains("DARKEDEN_LOGIN_SERVER=localhost", log);
        Assert.Contains("DARKEDEN_ROUTE_HOST=localhost", log);
        Assert.Contains("DARKEDEN_STRETCH=1", log);
    }

    [Fact]
    public void Without_a_windows_client_the_game_starts_in_wsl_after_the_audio_bridge()
    {
        string dir = Exe.FreshCopy();
        Exe.Write(dir, "audio_bridge.ps1", "");
        string[] log = StartGame(dir, 2);
        Assert.Contains("powershell.exe -NoProfile -ExecutionPolicy Bypass -WindowStyle Hidden -File " + Path.Combine(dir, "audio_bridge.ps1") + " 9990", log);
        Assert.Contains("wsl.exe -d Ubuntu-22.04 -- bash -lc DARKEDEN_LOGIN_SERVER=play.game-site.example DARKEDEN_STRETCH=1 DARKEDEN_AUDIO_BRIDGE=9990 bash ~/play_client.sh 0000000002", log);
    }

    [Fact]
    public void The_site_serves_the_news_and_the_login_server_is_checked()
    {
        const string log = "/tmp/darkeden-site.log";
        // The site log is shared across runs, so only what is written after this length counts.
        long seen = File.Exists(log) ? new FileInfo(log).Length : 0;
        string Since()
        {
            using FileStream f = File.Open(log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            f.Position = seen;
            return new StreamReader(f).ReadToEnd();
        }
        WithWindow(Exe.FreshCopy(), click =>
            Assert.True(Exe.Within(20, () => Since().Contains("GET /news.json") && Since().Contains("9999 connection"))));
    }
}
