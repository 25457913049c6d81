/*
 * Runs the launcher's update mode against a local HTTP server and checks the result file, the
 * installation tree and the paths requested. Serve answers every request with the same list, or
 * with a signature body for paths ending in .sig, and records each path in order. Update runs a
 * fresh copy of the launcher against a root directory and returns the lines it wrote.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Xunit;

public class UpdateTests
{
    const string NotSigned = "The update list was not signed by Selnovan Oldschool. Nothing was changed.";

    static int FreePort()
    {
        // Port 0 lets the system pick a free port; the listener is stopped again so the caller can
        // bind it, or find nothing listening there.
        TcpListener l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    // An update server on 127.0.0.1 that serves a list for every edition,
    // signed with a signature that is not the maker's, and notes each path asked.
    static (string Base, List<string> Asked, HttpListener Server) Serve()
    {
        string url = "http://127.0.0.1:" + FreePort() + "/update/";
        HttpListener server = new HttpListener();
        server.Prefixes.Add(url);
        server.Start();
        List<string> asked = new List<string>();
        Task.Run(() =>
        {
            while (server.IsListening)
            {
                HttpListenerContext c;
                // Stopping the server makes GetContext throw, which ends the loop.
                try { c = server.GetContext(); } catch { return; }
                string path = c.Request.Url.AbsolutePath;
                lock (asked) asked.Add(path);
                byte[] body = path.EndsWith(".sig") ? new byte[256]
                    : Encoding.ASCII.GetBytes("{\"version\":\"9\",\"edition\":\"english\",\"files\":[{\"p\":\"Data/x.txt\",\"h\":\"" + new string('a', 64) + "\",\"s\":3}]}");
                c.Response.OutputStream.Write(body, 0, body.Length);
                c.Response.Close();
            }
        });
        // The base has no trailing slash; the launcher adds the edition and the file name, as in
        // /update/english/manifest.json.
        return (url.TrimEnd('/'), asked, server);
    }

    static string[] Update(string root, string baseUrl)
    {
        string dir = Exe.FreshCopy();
        Exe.Run(dir, "--update", root, baseUrl, "result.txt");
        return File.ReadAllLines(Path.Combine(dir, "result.txt"));
    }

    static Dictionary<string, string> Tree(string root) =>
        Directory.GetFiles(root, "*", SearchOption.AllDirectories).ToDictionary(f => f, File.ReadAllText);

    [Fact]
    public void A_list_with_a_wrong_signature_ends_in_not_signed_and_changes_nothing()
    {
        var site = Serve();
        string root = Directory.CreateTempSubdirectory("root").FullName;
        Exe.Write(root, "Data/x.txt", "old");
        var before = Tree(root);

        string[] result = Update(root, site.Base);
        site.Server.Stop();

        Assert.Equal(new[] { "NoAnswer", NotSigned }, result.Take(2));
        Assert.Equal(before, Tree(root));
        // Only the list and its signature were asked for, so no file was downloaded after the
        // check failed.
        Assert.Equal(new[] { "/update/english/manifest.json", "/update/english/manifest.sig" }, site.Asked);
    }

    [Fact]
    public void No_server_ends_in_did_not_answer()
    {
        string root = Directory.CreateTempSubdirectory("root").FullName;
        string[] result = Update(root, "http://127.0.0.1:" + FreePort() + "/update");
        Assert.Equal("NoAnswer", result[0]);
        Assert.Contains("did not answer", result[1]);
    }

    [Theory]
    [InlineData("german", "german")]
    [InlineData("Korean\n", "korean")]
    [InlineData("../german", "english")]
    public void Edition_txt_picks_the_path_that_is_asked_for(string edition, string path)
    {
        var site = Serve();
        string root = Directory.CreateTempSubdirectory("root").FullName;
        Exe.Write(root, "launcher/edition.txt", edition);
        Update(root, site.Base);
        site.Server.Stop();
        Assert.Equal("/update/" + path + "/manifest.json", site.Asked[0]);
    }
}
