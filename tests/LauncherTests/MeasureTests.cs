/*
 * Runs the launcher's route measurement against a local listener and checks the rows it writes.
 */
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Xunit;

public class MeasureTests
{
    [Fact]
    public void Each_route_is_measured_and_auto_picks_the_quickest()
    {
        string dir = Exe.FreshCopy();
        // The comment line and the route whose host has a space produce no row, so four rows are
        // expected: the automatic pick and three routes.
        Exe.Write(dir, "launcher/routes.txt",
            "# label|host|extra ms\nNowhere|nowhere.invalid|0\nSpaced|local host|0\nSlow|localhost|900\nQuick|localhost|50\n");
        TcpListener login = new TcpListener(IPAddress.Loopback, 9999);
        login.Start();
        // Accepts and closes every connection; Stop makes the accept throw, which ends the loop.
        Task.Run(() => { try { while (true) login.AcceptTcpClient().Close(); } catch { } });
        try { Exe.Run(dir, "--measure", "rows.txt"); }
        finally { login.Stop(); }

        string[] rows = File.ReadAllLines(Path.Combine(dir, "rows.txt"));
        Assert.Equal(4, rows.Length);
        Assert.Equal("Auto: Quick", rows[0]);
        Assert.Equal("Nowhere   no answer", rows[1]);
        int slow = int.Parse(Regex.Match(rows[2], @"^Slow   ~(\d+) ms$").Groups[1].Value);
        int quick = int.Parse(Regex.Match(rows[3], @"^Quick   ~(\d+) ms$").Groups[1].Value);
        // Each measured time includes the route's extra milliseconds, with up to 200 ms of slack.
        Assert.InRange(slow, 900, 1100);
        Assert.InRange(quick, 50, 250);
    }
}
