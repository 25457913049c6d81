/*
 * Helpers that run the built launcher and read back what it leaves. FreshCopy puts the build
 * output, located through assembly metadata, in a new temporary directory, and Start and Run
 * launch it there under mono with Stubs first on PATH. Within polls a condition, Tool captures
 * another program's output, and Png decodes an image so tests can compare pixel colours.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Threading;
using Xunit;

// The tests start windows and listen on the launcher's fixed port 9999: one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

// The built launcher, run with mono from a fresh copy of its build output.
static class Exe
{
    /// <summary>
    /// First throws when no metadata entry has this key, which fails every test at type
    /// initialisation.
    /// </summary>
    static string Meta(string key) =>
        typeof(Exe).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().First(a => a.Key == key).Value;

    public static readonly string Root = Meta("Root");
    public static readonly string Stubs = Path.Combine(Root, "stubs");
    static readonly string Built = Path.Combine(Root, "src", "bin", Meta("Configuration"), "net48");

    // What the build makes, without what a run left beside it.
    public static string FreshCopy()
    {
        // Each call makes a new directory, so settings and logs that one run writes never reach
        // another test.
        string dir = Directory.CreateTempSubdirectory("launcher").FullName;
        foreach (string file in Directory.GetFiles(Built, "DarkEden Launcher.*"))
            File.Copy(file, Path.Combine(dir, Path.GetFileName(file)));
        Directory.CreateDirectory(Path.Combine(dir, "launcher", "skin"));
        foreach (string file in Directory.GetFiles(Path.Combine(Built, "launcher", "skin")))
            File.Copy(file, Path.Combine(dir, "launcher", "skin", Path.GetFileName(file)));
        return dir;
    }

    public static void Write(string dir, string name, string text)
    {
        string path = Path.Combine(dir, name);
        // Creating the parent first lets names with folders, such as launcher/routes.txt, be
        // written into a fresh copy.
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, text);
    }

    public static Process Start(string dir, params string[] args)
    {
        ProcessStartInfo info = new ProcessStartInfo("mono") { WorkingDirectory = dir, UseShellExecute = false };
        info.ArgumentList.Add(Path.Combine(dir, "DarkEden Launcher.exe"));
        foreach (string a in args) info.ArgumentList.Add(a);
        // Stubs goes before the inherited PATH, joined with the Unix separator, so commands the
        // launcher runs are found there first.
        info.Environment["PATH"] = Stubs + ":" + info.Environment["PATH"];
        info.Environment["DARKEDEN_STUB_LOG"] = Path.Combine(dir, "stubs.log");
        return Process.Start(info);
    }

    public static void Run(string dir, params string[] args)
    {
        using Process p = Start(dir, args);
        Assert.True(p.WaitForExit(60000), "the launcher did not finish");
        Assert.Equal(0, p.ExitCode);
    }

    // Waits for a condition, up to the given seconds.
    public static bool Within(int seconds, Func<bool> done)
    {
        // Polls every 200 ms, then checks once more after the deadline, so a condition met during
        // the last sleep still counts.
        for (Stopwatch clock = Stopwatch.StartNew(); clock.Elapsed.TotalSeconds < seconds; Thread.Sleep(200))
            if (done()) return true;
        return done();
    }

    public static string Tool(params string[] args)
    {
        ProcessStartInfo info = new ProcessStartInfo(args[0]) { RedirectStandardOutput = true };
        foreach (string a in args.Skip(1)) info.ArgumentList.Add(a);
        using Process p = Process.Start(info);
        // Reading all output before waiting keeps a program that fills the pipe from blocking.
        string output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return output;
    }

    // An RGBA or RGB PNG as its width, height and pixels (r, g, b of each).
    public static (int W, int H, Func<int, int, (int, int, int)> At) Png(string file)
    {
        byte[] data = File.ReadAllBytes(file);
        int Int(int at) => (data[at] << 24) | (data[at + 1] << 16) | (data[at + 2] << 8) | data[at + 3];
        // Width and height follow the signature and the IHDR length and type fields; colour type 6
        // at byte 25 means RGBA.
        int w = Int(16), h = Int(20), bpp = data[25] == 6 ? 4 : 3;
        MemoryStream packed = new MemoryStream();
        // Each chunk is a 4-byte length, a 4-byte type, its data and a 4-byte CRC, hence the step
        // of length plus 12; the data of all IDAT chunks is joined before inflating.
        for (int at = 8; at < data.Length; at += Int(at) + 12)
            if (data[at + 4] == 'I' && data[at + 5] == 'D' && data[at + 6] == 'A' && data[at + 7] == 'T')
                packed.Write(data, at + 8, Int(at));
        packed.Position = 0;
        MemoryStream raw = new MemoryStream();
        new ZLibStream(packed, CompressionMode.Decompress).CopyTo(raw);
        byte[] r = raw.ToArray();
        int stride = w * bpp;
        byte[] px = new byte[h * stride];
        for (int y = 0; y < h; y++)
        {
            // Each decoded row starts with one filter byte, so row y begins at y times (stride +
            // 1).
            int filter = r[y * (stride + 1)];
            for (int x = 0; x < stride; x++)
            {
                int a = x >= bpp ? px[y * stride + x - bpp] : 0;
                int b = y > 0 ? px[(y - 1) * stride + x] : 0;
                int c = x >= bpp && y > 0 ? px[(y - 1) * stride + x - bpp] : 0;
                int pa = Math.Abs(b - c), pb = Math.Abs(a - c), pc = Math.Abs(a + b - 2 * c);
                int predict = filter switch
                {
                    1 => a, 2 => b, 3 => (a + b) / 2,
                    4 => pa <= pb && pa <= pc ? a : pb <= pc ? b : c,
                    _ => 0,
                };
                // The byte cast wraps modulo 256: with Sub filtering, a raw 10 after a left byte
                // of 250 gives 4.
                px[y * stride + x] = (byte)(r[y * (stride + 1) + 1 + x] + predict);
            }
        }
        // Alpha is skipped; only the first three bytes of a pixel are returned.
        return (w, h, (x, y) => (px[y * stride + x * bpp], px[y * stride + x * bpp + 1], px[y * stride + x * bpp + 2]));
    }
}
