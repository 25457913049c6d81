using System;
using System.IO;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Collections.Generic;

// One mode: the size and the screen-mode code of its windowed and full screen
// versions.
class Mode
{
    public string Label;
    public string Windowed;
    public string FullScreen;
}

// One announcement, read from the site's news.json.
class NewsItem
{
    public string Date;
    public string Category;
    public string Title;
    public string Url;
}

// One way to the site. Host is empty for the direct route. Extra is added to
// the route's measured timing.
class Route
{
    public string Label;
    public string Host;
    public int Extra;
}

// The launcher's borderless window: it updates the game, shows the site's
// announcements and the login server's state, and starts the client.
class Launcher : Form
{
    const string Distro = "Ubuntu-22.04";
    const int AudioPort = 9990;
    const string SiteUrl = "https://www.game-site.example";
    const string LiveHost = "play.game-site.example";
    const int LoginPort = 9999;

    const string Version = "Oldschool Version 0.1";

    Updater updater;

    // The window's pictures, read from launcher/skin.
    readonly Dictionary<string, Bitmap> art = new Dictionary<string, Bitmap>();
    readonly string baseDir;     // the folder with the program
    readonly string dir;         // the launcher folder beside it
    readonly string artDir;      // the drawn art (launcher/skin)

    // The screen modes from modes.txt and the pick.
    readonly List<Mode> modes = new List<Mode>();
    int modeIndex;                // the pick, kept in settings.txt
    bool fullScreen = true;

    // Every way to the site and the measurement of each, on a thread of its
    // own (MeasureRoutes). routeMs holds a -1 for a route that has not answered.
    readonly List<Route> routes = new List<Route>();
    int routePick;                // 0 for automatic, the index in routes plus one
    int[] routeMs;
    volatile bool measured;
    bool routeOpen;

    Point dragFrom;
    bool dragging;

    // The announcements fetched from the site, kept up to date on their own
    // thread (WatchSite).
    volatile List<NewsItem> news;
    volatile int serverState;     // 0 checking, 1 online, 2 not answering
    volatile bool closing;

    // Where everything is: the parts of the window, then each thing a click
    // can fall on.
    static readonly Rectangle BannerRect = new Rectangle(22, 112, 676, 250);
    static readonly Rectangle PanelRect = new Rectangle(22, 374, 676, 128);
    static readonly Rectangle NewsRect = new Rectangle(40, 546, 640, 66);
    static readonly Rectangle FilesBar = new Rectangle(40, 390, 400, 24);
    static readonly Rectangle TotalBar = new Rectangle(40, 420, 400, 24);
    readonly Dictionary<string, Rectangle> zones = new Dictionary<string, Rectangle>();
    string hot = "";              // the zone under the pointer
    string pressed = "";          // the zone a click began on
    volatile string newsError = "";
    string note = "";             // the message under the plate

    Launcher(bool show)
    {
        baseDir = Path.GetDirectoryName(Application.ExecutablePath);
        dir = Path.Combine(baseDir, "launcher");
        artDir = Path.Combine(dir, "skin");
        // Every picture must be present, because new Bitmap throws on a missing file.
        foreach (string name in new string[] { "background", "logo", "banner", "banner2", "splat_start", "splat_exit", "bar_empty", "bar_full", "box" })
            art[name] = new Bitmap(Path.Combine(artDir, name + ".png"));
        LoadModes();
        LoadRoutes();
        // There is one timing per route, all -1 until MeasureRoutes copies its results in.
        routeMs = new int[routes.Count];
        for (int r = 0; r < routeMs.Length; r++) routeMs[r] = -1;
        LoadSettings();

        Text = "Darkeden Oldschool";
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterScreen;
        // All the fixed rectangles are laid out for this background's size.
        ClientSize = art["background"].Size;
        BackColor = Color.Black;
        DoubleBuffered = true;
        try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
        PlaceZones();
        // With show false, used by --render and --measure, no update, watcher, route thread or
        // timer starts.
        if (show)
        {
            // What a previous self-replacement left behind.
            try { File.Delete(Application.ExecutablePath + ".old"); } catch { }
            StartUpdate();
            new Thread(WatchSite) { IsBackground = true }.Start();
            new Thread(MeasureRoutes) { IsBackground = true }.Start();

            System.Windows.Forms.Timer tick = new System.Windows.Forms.Timer();
            tick.Interval = 250;
            tick.Tick += (s, a) =>
            {
                // News arrives on another thread, so the zones are rebuilt here on the UI thread.
                // Only this thread touches the zones dictionary.
                PlaceZones();     // the announcements' zones depend on how many there are
                Invalidate();
                // The new launcher arrived while this one was running: start it
                // and leave.
                if (updater != null && updater.Now == Updater.Stage.Restart) RestartNew();
            };
            tick.Start();
        }
    }

    // launcher/modes.txt: Label|windowed code|full screen code, one per line.
    // If the file gives none, 800 x 600 and 1024 x 768 are offered.
    void LoadModes()
    {
        string file = Path.Combine(dir, "modes.txt");
        if (File.Exists(file))
            foreach (string line in File.ReadAllLines(file))
            {
                string text = line.Trim();
                if (text.Length == 0 || text.StartsWith("#")) continue;
                string[] parts = text.Split('|');
                if (parts.Length >= 3 && Plain(parts[1].Trim()) && Plain(parts[2].Trim()))
                    modes.Add(new Mode { Label = parts[0].Trim(), Windowed = parts[1].Trim(), FullScreen = parts[2].Trim() });
            }
        if (modes.Count == 0)
        {
            modes.Add(new Mode { Label = "800 x 600", Windowed = "0000000001", FullScreen = "0000000002" });
            modes.Add(new Mode { Label = "1024 x 768", Windowed = "0000000003", FullScreen = "0000000004" });
        }
    }

    // A screen-mode code goes onto a command line, so it may hold letters,
    // digits, dots and dashes only.
    static bool Plain(string s)
    {
        foreach (char c in s) if (!(char.IsLetterOrDigit(c) || c == '.' || c == '-')) return false;
        return true;
    }

    // launcher/routes.txt: Label|host|extra ms, one per line. A route whose
    // host holds anything but letters, digits, dots and dashes is skipped.
    void LoadRoutes()
    {
        string file = Path.Combine(dir, "routes.txt");
        if (File.Exists(file))
            foreach (string line in File.ReadAllLines(file))
            {
                string text = line.Trim();
                if (text.Length == 0 || text.StartsWith("#")) continue;
                string[] parts = text.Split('|');
                Route r = new Route();
                r.Label = parts[0].Trim();
                r.Host = parts.Length > 1 ? parts[1].Trim() : "";
                if (parts.Length > 2) int.TryParse(parts[2].Trim(), out r.Extra);
                // A missing or unparsable extra leaves 0, and values outside 0..2000 are also
                // reset to 0.
                if (r.Extra < 0 || r.Extra > 2000) r.Extra = 0;
                bool ok = r.Label.Length > 0;
                // An empty host passes and means the direct route. A host is passed to the
                // client's environment and into the bash line in RunWsl.
                foreach (char c in r.Host) if (!(char.IsLetterOrDigit(c) || c == '.' || c == '-')) ok = false;
                if (ok) routes.Add(r);
            }
        if (routes.Count == 0)
        {
            Route direct = new Route();
            direct.Label = Lang.T("Direct");
            direct.Host = "";
            routes.Add(direct);
        }
    }

    void LoadSettings()
    {
        string file = Path.Combine(dir, "settings.txt");
        if (!File.Exists(file)) return;
        foreach (string line in File.ReadAllLines(file))
        {
            string[] p = line.Split('=');
            int n;
            if (p.Length == 2 && int.TryParse(p[1].Trim(), out n))
            {
                // Settings are checked against the loaded modes and routes. That is why the
                // constructor loads those first.
                if (p[0].Trim() == "mode" && n >= 0 && n < modes.Count) modeIndex = n;
                if (p[0].Trim() == "fullscreen") fullScreen = n != 0;
                // The upper bound is routes.Count, inclusive, because routePick is the route's
                // index plus one.
                if (p[0].Trim() == "routepick" && n >= 0 && n <= routes.Count) routePick = n;
            }
        }
    }

    // try/catch - a settings file that cannot be written is not worth a dialog.
    void SaveSettings()
    {
        try
        {
            File.WriteAllLines(Path.Combine(dir, "settings.txt"), new string[] {
                "mode=" + modeIndex,
                "fullscreen=" + (fullScreen ? 1 : 0),
                "routepick=" + routePick,
            });
        }
        catch { }
    }

    // Where everything stands.
    void PlaceZones()
    {
        zones.Clear();
        // The two splats.
        zones["start"] = new Rectangle(462, 366, 150, 150);
        zones["exit"] = new Rectangle(582, 360, 122, 122);
        // The mode picker: previous, next and the full screen box.
        zones["prev"] = new Rectangle(100, 446, 22, 22);
        zones["next"] = new Rectangle(232, 446, 22, 22);
        zones["full"] = new Rectangle(282, 446, 130, 22);
        // The route picker under it and, when open, its list: the automatic
        // option first, then each route.
        if (routes.Count > 1)
        {
            zones["route"] = new Rectangle(100, 466, 240, 20);
            if (routeOpen)
                for (int i = 0; i <= routes.Count; i++)
                    zones["ropt" + i] = new Rectangle(100, 487 + i * 20, 240, 20);
        }

        // The site line.
        zones["site"] = new Rectangle(280, 508, 160, 18);

        List<NewsItem> items = news;
        if (items != null)
            for (int i = 0; i < items.Count && i < 3; i++)
                zones["news" + i] = new Rectangle(NewsRect.X + 12, NewsRect.Y + 8 + i * 18, NewsRect.Width - 24, 18);
    }

    // ----- drawing ------------------------------------------------------

    protected override void OnPaint(PaintEventArgs e)
    {
        Render(e.Graphics);
    }

    // A frame from a picture cut in nine: the corners kept, the edges and the
    // middle stretched.
    static void DrawFrame(Graphics g, Bitmap b, Rectangle r, int c)
    {
        int w = b.Width, h = b.Height;
        // Source and destination share the corner size c. The target must be at least 2c wide and
        // high; at 22 px the boxes used here need 44.
        int[] x = { 0, c, w - c, w }, y = { 0, c, h - c, h };
        int[] dx = { r.X, r.X + c, r.Right - c, r.Right }, dy = { r.Y, r.Y + c, r.Bottom - c, r.Bottom };
        for (int i = 0; i < 3; i++)
            for (int j = 0; j < 3; j++)
                g.DrawImage(b, new Rectangle(dx[i], dy[j], dx[i + 1] - dx[i], dy[j + 1] - dy[j]),
                    new Rectangle(x[i], y[j], x[i + 1] - x[i], y[j + 1] - y[j]), GraphicsUnit.Pixel);
    }

    // Text with a one-pixel dark shadow.
    static void Shadowed(Graphics g, string s, Font f, Brush b, float x, float y)
    {
        using (Brush shade = new SolidBrush(Color.FromArgb(200, 0, 0, 0)))
            g.DrawString(s, f, shade, x + 1, y + 1);
        g.DrawString(s, f, b, x, y);
    }

    static void Centred(Graphics g, string s, Font f, Brush b, Rectangle r)
    {
        using (StringFormat sf = new StringFormat())
        {
            sf.Alignment = StringAlignment.Center;
            sf.LineAlignment = StringAlignment.Center;
            g.DrawString(s, f, b, r, sf);
        }
    }

    void Render(Graphics g)
    {
        g.InterpolationMode = InterpolationMode.HighQualityBicubic;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.PixelOffsetMode = PixelOffsetMode.Half;
        g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;

        Bitmap background = art["background"];
        g.DrawImage(background, new Rectangle(0, 0, background.Width, background.Height));

        using (Font bold = new Font("Georgia", 9f, FontStyle.Bold))
        using (Font normal = new Font("Georgia", 10f, FontStyle.Regular))
        using (Font small = new Font("Georgia", 8.5f, FontStyle.Regular))
        using (Font big = new Font("Georgia", 19f, FontStyle.Italic))
        using (Font start = new Font("Georgia", 15f, FontStyle.Bold))
        using (Font exit = new Font("Georgia", 12f, FontStyle.Bold))
        using (Font tiny = new Font("Arial", 7f, FontStyle.Bold))
        using (Brush ink = new SolidBrush(Color.FromArgb(226, 222, 214)))
        using (Brush muted = new SolidBrush(Color.FromArgb(165, 160, 158)))
        using (Brush red = new SolidBrush(Color.FromArgb(215, 70, 60)))
        using (Brush hotRed = new SolidBrush(Color.FromArgb(255, 150, 120)))   // the hover colour
        using (Brush panel = new SolidBrush(Color.FromArgb(150, 0, 0, 0)))     // the plate behind the text
        using (Brush inky = new SolidBrush(Color.FromArgb(20, 6, 6)))          // the letters on the splats and bars
        using (Pen edge = new Pen(Color.FromArgb(120, 150, 30, 30), 1f))
        {
            g.DrawImage(art["logo"], new Rectangle(14, 6, art["logo"].Width, art["logo"].Height));
            SizeF ver = g.MeasureString(Version, bold);
            Shadowed(g, Version, bold, ink, ClientSize.Width - ver.Width - 22, 22);

            // The server line under the version: whether the login server is
            // answering, checked on its own thread.
            string statusText = serverState == 1 ? Lang.T("Server online")
                             : serverState == 2 ? Lang.T("Server not answering")
                             : Lang.T("Checking the server...");
            SizeF statusSize = g.MeasureString(statusText, small);
            using (Brush dotColor = new SolidBrush(serverState == 1 ? Color.FromArgb(90, 200, 90)
                                                : serverState == 2 ? Color.FromArgb(220, 70, 60)
                                                : Color.FromArgb(150, 150, 150)))
                g.FillEllipse(dotColor, ClientSize.Width - statusSize.Width - 36, 49, 8, 8);
            Shadowed(g, statusText, small, muted, ClientSize.Width - statusSize.Width - 24, 45);

            // The banner, fading its second image in over it: 6.5 s on the
            // first image, 1.5 s fading in, 6.5 s on the second, 1.5 s fading
            // out, over one 16-second period.
            g.DrawImage(art["banner"], BannerRect);
            // The cast to uint keeps the remainder non-negative after TickCount wraps to negative
            // values.
            int phase = (int)((uint)Environment.TickCount % 16000u);
            // A worked example: phase 7250 gives (7250 - 6500) / 1500 = 0.5, and phase 15250 gives
            // (16000 - 15250) / 1500 = 0.5.
            float alpha = phase < 6500 ? 0f : phase < 8000 ? (phase - 6500) / 1500f : phase < 14500 ? 1f : (16000 - phase) / 1500f;
            if (alpha > 0)
                using (ImageAttributes a = new ImageAttributes())
                {
                    ColorMatrix m = new ColorMatrix();
                    // Matrix33 scales the alpha channel, so banner2 is drawn at this opacity over
                    // the first banner.
                    m.Matrix33 = alpha;
                    a.SetColorMatrix(m);
                    g.DrawImage(art["banner2"], BannerRect, 0, 0, art["banner2"].Width, art["banner2"].Height, GraphicsUnit.Pixel, a);
                }
            g.DrawRectangle(edge, BannerRect);
            using (Brush shade = new SolidBrush(Color.FromArgb(220, 0, 0, 0)))
            {
                Centred(g, Lang.T("Two factions."), big, shade, new Rectangle(BannerRect.X + 2, BannerRect.Y + 88, BannerRect.Width, 36));
                Centred(g, Lang.T("One Dark Eden."), big, shade, new Rectangle(BannerRect.X + 2, BannerRect.Y + 124, BannerRect.Width, 36));
            }
            Centred(g, Lang.T("Two factions."), big, ink, new Rectangle(BannerRect.X, BannerRect.Y + 86, BannerRect.Width, 36));
            Centred(g, Lang.T("One Dark Eden."), big, ink, new Rectangle(BannerRect.X, BannerRect.Y + 122, BannerRect.Width, 36));

            g.FillRectangle(panel, PanelRect);
            DrawFrame(g, art["box"], PanelRect, 22);
            // The download: the current file's bar and the total's.
            DrawBar(g, FilesBar, updater == null ? 1 : Part(updater.FileDone, updater.FileSize));
            DrawBar(g, TotalBar, updater == null ? 1 : Part(updater.TotalDone, updater.TotalSize));
            SizeF filesLen = g.MeasureString(Lang.T("FILES"), tiny);
            SizeF totalLen = g.MeasureString(Lang.T("TOTAL"), tiny);
            g.DrawString(Lang.T("FILES"), tiny, inky, FilesBar.Right - filesLen.Width - 10, FilesBar.Y + 6);
            g.DrawString(Lang.T("TOTAL"), tiny, inky, TotalBar.Right - totalLen.Width - 10, TotalBar.Y + 6);
            g.DrawString(Lang.T("SCREEN"), bold, red, 40, 450);
            g.DrawString("◄", normal, hot == "prev" ? hotRed : ink, zones["prev"].X + 2, zones["prev"].Y + 3);
            Centred(g, modes[modeIndex].Label, normal, ink, new Rectangle(122, 446, 110, 24));
            g.DrawString("►", normal, hot == "next" ? hotRed : ink, zones["next"].X + 4, zones["next"].Y + 3);
            Rectangle fr = zones["full"];
            using (Pen sq = new Pen(hot == "full" ? Color.FromArgb(255, 150, 120) : Color.FromArgb(200, 196, 190), 1.2f))
                g.DrawRectangle(sq, fr.X, fr.Y + 6, 12, 12);
            if (fullScreen) g.FillRectangle(red, fr.X + 3, fr.Y + 9, 7, 7);
            g.DrawString(Lang.T("Full screen"), normal, hot == "full" ? hotRed : ink, fr.X + 18, fr.Y + 3);
            if (routes.Count > 1)
            {
                g.DrawString(Lang.T("ROUTE"), bold, red, 40, 470);
                Rectangle rt = zones["route"];
                using (Pen q = new Pen(hot == "route" || routeOpen ? Color.FromArgb(255, 150, 120) : Color.FromArgb(150, 200, 196, 190), 1f))
                    g.DrawRectangle(q, rt);
                g.DrawString(RouteText(routePick), normal, hot == "route" ? hotRed : ink, rt.X + 5, rt.Y + 1);
                g.DrawString("▼", small, hot == "route" ? hotRed : ink, rt.Right - 18, rt.Y + 3);
            }
            // The launcher's own message, else the updater's, shortened to fit.
            string message = note.Length > 0 ? note : updater != null ? updater.Text : "";
            // Each round drops five characters and adds three, a net loss of two, and it stops at
            // eight characters.
            while (message.Length > 8 && g.MeasureString(message, small).Width > 410)
                message = message.Substring(0, message.Length - 5) + "...";
            if (message.Length > 0)
                g.DrawString(message, small,
                updater != null && updater.Now == Updater.Stage.Failed && note.Length == 0 ? red : muted, 40, 487);

            // The two splats, at their own size.
            DrawSplat(g, "start", "splat_start", Lang.T("START"), start, inky);
            DrawSplat(g, "exit", "splat_exit", Lang.T("EXIT"), exit, inky);

            // The site line and, beneath it, the rights line.
            Centred(g, "www.game-site.example", small, hot == "site" ? hotRed : ink, new Rectangle(0, 507, ClientSize.Width, 18));
            Centred(g, "Dark Eden © 1999-2004 Softon Entertainment Co., Ltd.  All rights reserved.", small, muted, new Rectangle(0, 523, ClientSize.Width, 18));

            g.FillRectangle(panel, NewsRect);
            DrawFrame(g, art["box"], NewsRect, 22);
            List<NewsItem> items = news;
            if (items == null)
                Centred(g, newsError.Length > 0 ? newsError : Lang.T("Fetching announcements..."), small, muted, NewsRect);
            else if (items.Count == 0)
                Centred(g, Lang.T("No announcements yet."), small, muted, NewsRect);
            else
                for (int i = 0; i < items.Count && i < 3; i++)
                {
                    // The news may have changed since the zones were last placed, so a missing
                    // zone falls back to the same rectangle PlaceZones would give.
                    Rectangle row = zones.ContainsKey("news" + i) ? zones["news" + i] : new Rectangle(NewsRect.X + 12, NewsRect.Y + 8 + i * 18, NewsRect.Width - 24, 18);
                    g.DrawString(items[i].Date, small, muted, row.X, row.Y + 1);
                    float x = row.X + 78;
                    if (items[i].Category.Length > 0)
                    {
                        string tag = "[" + items[i].Category + "]";
                        g.DrawString(tag, small, red, x, row.Y + 1);
                        x += g.MeasureString(tag, small).Width + 2;
                    }
                    string title = items[i].Title;
                    // Shortened so the title stays on its row.
                    while (title.Length > 4 && x + g.MeasureString(title, small).Width > row.Right)
                        title = title.Substring(0, title.Length - 4) + "...";
                    g.DrawString(title, small, hot == "news" + i ? hotRed : ink, x, row.Y + 1);
                }

            // The route drop-down, painted last so it stands over the news box.
            if (routeOpen && zones.ContainsKey("ropt0"))
            {
                Rectangle pane = new Rectangle(100, 487, 240, (routes.Count + 1) * 20);
                using (Brush fill = new SolidBrush(Color.FromArgb(250, 22, 9, 9)))
                    g.FillRectangle(fill, pane);
                using (Pen edgePen = new Pen(Color.FromArgb(255, 150, 120), 1))
                    g.DrawRectangle(edgePen, pane);
                for (int i = 0; i <= routes.Count; i++)
                {
                    Rectangle cell = zones["ropt" + i];
                    if (hot == "ropt" + i)
                        using (Brush tint = new SolidBrush(Color.FromArgb(90, 150, 30, 30)))
                            g.FillRectangle(tint, cell.X + 1, cell.Y + 1, cell.Width - 1, cell.Height - 1);
                    if (i == routePick)
                        g.FillRectangle(red, cell.X + 6, cell.Y + 7, 6, 6);
                    g.DrawString(RouteText(i), normal, hot == "ropt" + i ? hotRed : ink, cell.X + 17, cell.Y + 1);
                }
            }
        }
    }

    // The automatic pick: the quickest route that answered.
    int AutoRoute()
    {
        int best = 0;
        // Until measuring has finished, the automatic pick is always the first route.
        if (!measured) return 0;
        for (int i = 1; i < routes.Count; i++)
            // A route takes the pick only when it is at least 25 ms quicker.
            if (routeMs[i] >= 0 && (routeMs[best] < 0 || routeMs[i] + 25 <= routeMs[best])) best = i;
        return best;
    }

    // The index in routes the next start will go through.
    int ChosenRoute()
    {
        // routePick 0, or a number past the route count, falls back to the automatic pick. Any
        // other value n means routes[n - 1].
        return routePick != 0 && routePick <= routes.Count ? routePick - 1 : AutoRoute();
    }

    string RouteText(int option)
    {
        // Option 0 and anything past the last route are both shown as the automatic entry.
        if (option == 0 || option > routes.Count)
            return measured ? Lang.T("Auto: ") + routes[AutoRoute()].Label : Lang.T("Auto (measuring...)");
        int ms = routeMs[option - 1];
        return routes[option - 1].Label + (measured ? (ms >= 0 ? "   ~" + ms + " ms" : "   no answer") : "");
    }

    // The share done, between 0 and 1.
    static double Part(long done, long size)
    {
        // An unknown or zero size shows an empty bar. With no updater at all, the caller passes 1
        // and the bar shows full.
        if (size <= 0) return 0;
        double p = (double)done / size;
        return p < 0 ? 0 : p > 1 ? 1 : p;
    }

    // The empty bar with the full one laid over it up to the share done.
    void DrawBar(Graphics g, Rectangle r, double part)
    {
        g.DrawImage(art["bar_empty"], r);
        // The same share is cut from bar_full as is filled on screen. For example, 0.35 of a 400
        // px bar fills 140 px.
        int w = (int)(r.Width * part);
        if (w <= 0) return;
        Bitmap full = art["bar_full"];
        g.DrawImage(full, new Rectangle(r.X, r.Y, w, r.Height),
            new Rectangle(0, 0, (int)(full.Width * part), full.Height), GraphicsUnit.Pixel);
    }

    // ----- update -------------------------------------------------------

    void StartUpdate()
    {
        updater = new Updater(baseDir, Path.GetFileName(Application.ExecutablePath));
        new Thread(updater.Run) { IsBackground = true }.Start();
    }

    // Moves this file aside, puts the downloaded launcher in its place and
    // starts it; on failure the old file is put back.
    void RestartNew()
    {
        string mine = Application.ExecutablePath;
        string incoming = updater.NewLauncher;
        // Cleared first, so the next tick cannot start the swap again, whether or not it succeeds.
        updater = null;
        try
        {
            if (File.Exists(mine + ".old")) File.Delete(mine + ".old");
            // The running file is moved aside rather than deleted, so it can be put back if the
            // next step fails.
            File.Move(mine, mine + ".old");
            File.Move(incoming, mine);
            Process.Start(mine);
            // Set before Close so the background loops stop.
            closing = true;
            Close();
        }
        catch (Exception e)
        {
            // Put back only when nothing ended up at the launcher's own path.
            try { if (!File.Exists(mine) && File.Exists(mine + ".old")) File.Move(mine + ".old", mine); } catch { }
            note = Lang.T("The launcher could not replace itself: ") + e.Message;
        }
    }

    void DrawSplat(Graphics g, string name, string picture, string label, Font f, Brush ink)
    {
        Bitmap image = art[picture];
        Rectangle z = zones[name];
        Rectangle r = new Rectangle(z.X + (z.Width - image.Width) / 2, z.Y + (z.Height - image.Height) / 2, image.Width, image.Height);
        // A pressed splat is drawn one pixel right and two pixels down.
        if (pressed == name) r.Offset(1, 2);
        using (ImageAttributes a = new ImageAttributes())
        {
            // Pressing darkens every colour channel to 0.82. Hovering scales only green and blue
            // by 0.8, so the splat turns redder. Both together give red 0.82 and green and blue
            // 0.656.
            float press = pressed == name ? 0.82f : 1.0f;
            float hover = hot == name ? 0.8f : 1.0f;
            ColorMatrix m = new ColorMatrix(new float[][] {
                new float[] { press, 0, 0, 0, 0 }, new float[] { 0, press * hover, 0, 0, 0 },
                new float[] { 0, 0, press * hover, 0, 0 }, new float[] { 0, 0, 0, 1, 0 }, new float[] { 0, 0, 0, 0, 1 } });
            a.SetColorMatrix(m);
            g.DrawImage(image, r, 0, 0, image.Width, image.Height, GraphicsUnit.Pixel, a);
        }
        Centred(g, label, f, ink, r);
    }

    // The zone under a point: an open route list first, then the zone whose
    // centre is nearest.
    string ZoneAt(Point p)
    {
        // The open list's rows lie over the news box and other zones, so they win before any
        // nearest-centre choice.
        if (routeOpen)
            foreach (KeyValuePair<string, Rectangle> z in zones)
                if (z.Key.StartsWith("ropt") && z.Value.Contains(p)) return z.Key;
        string best = "";
        double nearest = 1e9;
        // Zones can overlap (start spans x 462..612 and exit 582..704). The zone whose centre is
        // nearest the point wins.
        foreach (KeyValuePair<string, Rectangle> z in zones)
            if (z.Value.Contains(p))
            {
                // The two splats answer only within a circle around their centre.
                double cx = z.Value.X + z.Value.Width / 2.0, cy = z.Value.Y + z.Value.Height / 2.0;
                double d = (p.X - cx) * (p.X - cx) + (p.Y - cy) * (p.Y - cy);
                // Squared distances are compared, giving a radius of 0.42 of the width: 63 px for
                // start and about 51 px for exit.
                if ((z.Key == "start" || z.Key == "exit") && d > (z.Value.Width * 0.42) * (z.Value.Width * 0.42))
                    continue;
                if (d < nearest) { nearest = d; best = z.Key; }
            }
        return best;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        if (dragging)
        {
            Point screen = PointToScreen(e.Location);
            // dragFrom is the client-space point where the press began, so that point stays under
            // the pointer.
            Location = new Point(screen.X - dragFrom.X, screen.Y - dragFrom.Y);
            return;
        }
        string now = ZoneAt(e.Location);
        if (now != hot)
        {
            hot = now;
            Cursor = now.Length > 0 ? Cursors.Hand : Cursors.Default;
            Invalidate();
        }
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        if (hot.Length > 0) { hot = ""; Invalidate(); }
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        if (e.Button != MouseButtons.Left) return;
        string z = ZoneAt(e.Location);
        // A press on no zone drags the frameless window.
        if (z.Length == 0) { dragging = true; dragFrom = e.Location; return; }   // the frameless window is dragged by its plate
        pressed = z;
        Invalidate();
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        // Any button release ends a drag.
        dragging = false;
        string released = ZoneAt(e.Location);
        string held = pressed;
        pressed = "";
        Invalidate();
        // An open list closes on a click that is not on it.
        if (routeOpen && released != "route" && !released.StartsWith("ropt"))
        {
            routeOpen = false;
            PlaceZones();
            return;
        }
        // A click counts only when it starts and ends on the same zone.
        if (released.Length == 0 || released != held) return;
        if (released == "exit") { Close(); return; }
        if (released == "full") { fullScreen = !fullScreen; SaveSettings(); return; }
        // Adding modes.Count keeps the sum non-negative. Index 0 of 2 modes becomes (0 + 1) % 2 =
        // 1.
        if (released == "prev") { modeIndex = (modeIndex + modes.Count - 1) % modes.Count; SaveSettings(); return; }
        if (released == "next") { modeIndex = (modeIndex + 1) % modes.Count; SaveSettings(); return; }
        if (released == "route") { routeOpen = !routeOpen; PlaceZones(); return; }
        if (released.StartsWith("ropt"))
        {
            // ropt0 is automatic, ropt1..N the routes (zones built in order).
            routePick = int.Parse(released.Substring(4));
            routeOpen = false;
            SaveSettings();
            PlaceZones();
            return;
        }
        if (released == "site") { OpenPage(SiteUrl); return; }
        if (released.StartsWith("news"))
        {
            List<NewsItem> items = news;
            int n = int.Parse(released.Substring(4));
            // The news may have shrunk since the zones were placed.
            if (items != null && n < items.Count) OpenPage(items[n].Url);
            return;
        }
        if (released == "start")
        {
            // The game waits for a running update.
            if (updater != null && (updater.Now == Updater.Stage.Checking || updater.Now == Updater.Stage.Fetching))
            {
                note = Lang.T("Please wait: the game is being updated.");
                return;
            }
            if (updater != null && updater.Now == Updater.Stage.Failed)
            {
                // A failed update is started again instead of the game.
                note = "";
                // This replaces the failed updater with a new run.
                StartUpdate();
                return;
            }
            // Shift starts the game against the server on this PC.
            StartGame((ModifierKeys & Keys.Shift) != 0);
        }
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        closing = true;
        if (updater != null) updater.Stop = true;
        base.OnFormClosing(e);
    }

    // The site, or one of its pages. Only the site's own address and below,
    // so the launcher cannot be made to open anything else.
    void OpenPage(string url)
    {
        // The trailing slash stops a longer host name that merely starts with the site's address
        // from passing.
        if (!url.StartsWith(SiteUrl + "/") && url != SiteUrl) url = SiteUrl;
        try { Process.Start(url); }
        catch { note = Lang.T("The web browser could not be started."); }
    }

    // ----- launching ----------------------------------------------------

    static void RunWsl(string bash)
    {
        // The whole command goes inside double quotes on the wsl.exe command line. This is why
        // mode codes and route hosts are held to letters, digits, dots and dashes when they are
        // loaded.
        ProcessStartInfo info = new ProcessStartInfo("wsl.exe", "-d " + Distro + " -- bash -lc \"" + bash + "\"");
        info.UseShellExecute = false;
        info.CreateNoWindow = true;
        Process.Start(info);
        // Not waited on.
    }

    // The Windows client: beside this file or in its Client folder. Null on a
    // PC with neither.
    string WindowsGame()
    {
        foreach (string candidate in new string[] { Path.Combine(baseDir, "DarkEden.exe"), Path.Combine(baseDir, "Client", "DarkEden.exe") })
            if (File.Exists(candidate)) return candidate;
        return null;
    }

    void StartGame(bool localServer)
    {
        Mode m = modes[modeIndex];
        string arg = fullScreen ? m.FullScreen : m.Windowed;
        Route chosen = routes[ChosenRoute()];
        // Against the server on this PC, no route and no login server are passed.
        string proxy = localServer ? "" : chosen.Host;
        // With a route, the client logs in through the route's host, not the live host.
        string login = proxy.Length > 0 ? proxy : LiveHost;
        string target = localServer ? "the server on this PC" : proxy.Length > 0 ? "route " + chosen.Label : LiveHost;
        try
        {
            string windowsGame = WindowsGame();
            if (windowsGame != null)
            {
                // The client runs here directly, with the screen mode as its
                // argument and the server and route in its environment.
                ProcessStartInfo info = new ProcessStartInfo(windowsGame, arg);
                info.UseShellExecute = false;
                // The game reads its files relative to its own folder.
                info.WorkingDirectory = Path.GetDirectoryName(windowsGame);
                if (!localServer) info.EnvironmentVariables["DARKEDEN_LOGIN_SERVER"] = login;
                if (proxy.Length > 0) info.EnvironmentVariables["DARKEDEN_ROUTE_HOST"] = proxy;
                if (fullScreen) info.EnvironmentVariables["DARKEDEN_STRETCH"] = "1";
                Process.Start(info);
            }
            else
            {
                // Otherwise the client runs in WSL, with the audio bridge
                // started first when its script is there.
                string script = Path.Combine(baseDir, "audio_bridge.ps1");
                if (File.Exists(script))
                {
                    ProcessStartInfo bridge = new ProcessStartInfo("powershell.exe",
                        "-NoProfile -ExecutionPolicy Bypass -WindowStyle Hidden -File \"" + script + "\" " + AudioPort);
                    bridge.UseShellExecute = false;
                    bridge.CreateNoWindow = true;
                    Process.Start(bridge);
                }
                RunWsl((localServer ? "" : "DARKEDEN_LOGIN_SERVER=" + login + " ")
                    + (proxy.Length > 0 ? "DARKEDEN_ROUTE_HOST=" + proxy + " " : "")
                    + (fullScreen ? "DARKEDEN_STRETCH=1 " : "")
                    + "DARKEDEN_AUDIO_BRIDGE=" + AudioPort + " bash ~/play_client.sh " + arg);
            }
            // The launcher stays open while the game runs.
            note = Lang.T("Game started: ") + m.Label + (fullScreen ? Lang.T(", full screen") : Lang.T(", window")) + ", " + target + ".";
        }
        catch (Exception e)
        {
            note = Lang.T("Could not start the game: ") + e.Message;
        }
        Invalidate();
    }

    // ----- news ---------------------------------------------------------

    // The news from the site every five minutes, and whether the login server
    // answers every thirty seconds. A failed fetch keeps the last news.

    void WatchSite()
    {
        // This sets TLS 1.2 for the whole process. The catch covers runtimes where the setting is
        // refused.
        try { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12; } catch { }
        int n = 0;
        while (!closing)
        {
            // One round lasts about 30 seconds, so every tenth round is five minutes. Round 0
            // fetches immediately.
            if (n % 10 == 0)
            {
                try
                {
                    using (WebClient web = new WebClient())
                    {
                        web.Encoding = Encoding.UTF8;
                        web.Headers[HttpRequestHeader.UserAgent] = "DarkedenOldschoolLauncher/2.0";
                        news = ParseNews(web.DownloadString(SiteUrl + "/news.json"));
                        newsError = "";
                    }
                }
                catch
                {
                    // On failure the last news is kept, and the error shows only if nothing was
                    // ever fetched.
                    if (news == null) newsError = Lang.T("The announcements could not be fetched from www.game-site.example.");
                }
            }
            try
            {
                using (TcpClient tcp = new TcpClient())
                {
                    var attempt = tcp.BeginConnect(LiveHost, LoginPort, null, null);
                    // The wait handle is also signalled on a failed connect, hence the Connected
                    // check.
                    bool up = attempt.AsyncWaitHandle.WaitOne(4000) && tcp.Connected;
                    serverState = up ? 1 : 2;
                }
            }
            catch { serverState = 2; }
            n++;
            // 120 sleeps of 250 ms make 30 seconds, and closing is checked between them.
            for (int i = 0; i < 120 && !closing; i++) Thread.Sleep(250);
        }
    }

    // The timing of every way to the site, resolved and measured on a thread
    // of its own.
    void MeasureRoutes()
    {
        int[] result = new int[routes.Count];
        for (int r = 0; r < routes.Count; r++)
        {
            result[r] = -1;
            try
            {
                IPAddress ip = null;
                // The direct route measures the live host. Only the first IPv4 address is used.
                foreach (IPAddress a in Dns.GetHostAddresses(routes[r].Host.Length > 0 ? routes[r].Host : LiveHost))
                    if (a.AddressFamily == AddressFamily.InterNetwork) { ip = a; break; }
                // A route with no IPv4 address keeps -1.
                if (ip == null) continue;
                List<int> times = new List<int>();
                int misses = 0;
                // Six attempts, 120 ms apart. Closing the window cuts them short.
                for (int attempt = 0; attempt < 6 && !closing; attempt++)
                {
                    int ms = Probe(ip);
                    if (ms < 0) misses++; else times.Add(ms);
                    Thread.Sleep(120);
                }
                if (times.Count == 0) continue;
                times.Sort();
                // With an even count this takes the upper of the two middle values. For four times
                // it is times[2].
                int median = times[times.Count / 2];
                // An answer can sit both in times and among the misses. It is not removed before
                // the median is taken, because the median is already known.
                foreach (int ms in times) if (ms > median + 700) misses++;   // far above the route's own normal answer
                // The median, the route's extra and 400 ms for each miss,
                // spread over the six attempts.
                result[r] = median + routes[r].Extra + (misses * 400) / 6;
            }
            catch { }
        }
        // The results are copied only once every route is done, and measured is set after the
        // copy. Whoever sees measured true therefore sees every value, and before that AutoRoute
        // and RouteText ignore routeMs.
        for (int r = 0; r < routes.Count; r++) routeMs[r] = result[r];
        measured = true;
    }

    // One timed connect to the login port; -1 when it fails or takes longer
    // than 2.5 seconds.
    static int Probe(IPAddress ip)
    {
        try
        {
            using (TcpClient tcp = new TcpClient())
            {
                Stopwatch clock = Stopwatch.StartNew();
                var attempt = tcp.BeginConnect(ip, LoginPort, null, null);
                // As in WatchSite, a signalled handle without a connection counts as a failure.
                if (!attempt.AsyncWaitHandle.WaitOne(2500) || !tcp.Connected) return -1;
                return (int)clock.ElapsedMilliseconds;
            }
        }
        catch { return -1; }
    }

    static string Str(Dictionary<string, object> d, string key)
    {
        object v;
        // A missing or null value becomes an empty string.
        return d.TryGetValue(key, out v) && v != null ? v.ToString() : "";
    }

    static List<NewsItem> ParseNews(string json)
    {
        List<NewsItem> list = new List<NewsItem>();
        Dictionary<string, object> data = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(json);
        object posts;
        // Without a posts list, the result is empty and shows as no announcements.
        if (data == null || !data.TryGetValue("posts", out posts) || !(posts is System.Collections.IEnumerable)) return list;
        foreach (object o in (System.Collections.IEnumerable)posts)
        {
            Dictionary<string, object> p = o as Dictionary<string, object>;
            if (p == null) continue;
            NewsItem item = new NewsItem();
            string date = Str(p, "date");
            // Only the first ten characters of the date are shown.
            item.Date = date.Length >= 10 ? date.Substring(0, 10) : date;
            item.Category = Str(p, "category");
            item.Title = Str(p, "title");
            item.Url = Str(p, "url");
            list.Add(item);
        }
        return list;
    }

    // ----- entry --------------------------------------------------------

    [STAThread]
    static void Main(string[] args)
    {
        Application.EnableVisualStyles();
        if (args.Length >= 2 && args[0] == "--render")
        {
            Launcher l = new Launcher(false);
            // --render out.png [news|nonews|offline] [zone] [--list] [--updating]:
            // a picture of the window.
            string state = args.Length >= 3 ? args[2] : "news";
            l.serverState = state == "offline" ? 2 : 1;
            if (state == "news")
                l.news = new List<NewsItem>(new NewsItem[] {
                    new NewsItem { Date = "2026-10-04", Category = "Update", Title = "Sample line: no logging out while in combat", Url = SiteUrl },
                    new NewsItem { Date = "2026-10-03", Category = "Announcement", Title = "Sample line: the website is open", Url = SiteUrl }
                });
            else if (state == "nonews")
                l.news = new List<NewsItem>();
            else
                l.newsError = Lang.T("The announcements could not be fetched from www.game-site.example.");
            if (Array.IndexOf(args, "--list") >= 0)
            {
                l.routeOpen = true;
                l.measured = true;
                // Timings rise 420 ms per route, starting at 38 ms, so the rendered list shows
                // distinct values.
                for (int r = 0; r < l.routeMs.Length; r++) l.routeMs[r] = 38 + r * 420;
            }
            if (Array.IndexOf(args, "--updating") >= 0)
            {
                l.updater = new Updater(l.baseDir, "DarkEden Launcher.exe");
                l.updater.Now = Updater.Stage.Fetching;
                l.updater.Text = "Updating 12 of 40: Data/Info/Zone.inf";
                l.updater.FileDone = 35;  l.updater.FileSize = 100;
                l.updater.TotalDone = 62; l.updater.TotalSize = 100;
            }
            l.PlaceZones();
            // A fourth argument that is not a flag is taken as the hovered zone.
            if (args.Length >= 4 && !args[3].StartsWith("--")) l.hot = args[3];
            using (Bitmap bmp = new Bitmap(l.ClientSize.Width, l.ClientSize.Height, PixelFormat.Format32bppArgb))
            {
                using (Graphics g = Graphics.FromImage(bmp))
                {
                    g.Clear(Color.Black);
                    l.Render(g);
                }
                bmp.Save(args[1], ImageFormat.Png);
            }
            return;
        }
        if (args.Length >= 4 && args[0] == "--update")
        {
            // The updater alone, for tests: --update <root> <base> <result file>.
            Updater u = new Updater(args[1], "DarkEden Launcher.exe");
            u.SetBase(args[2]);
            u.Run();
            File.WriteAllLines(args[3], new string[] { u.Now.ToString(), u.Text, "version=" + u.Version, "new launcher=" + (u.NewLauncher ?? "") });
            return;
        }
        if (args.Length >= 2 && args[0] == "--measure")
        {
            // The route timings and the rows the pick offers, for tests.
            Launcher l = new Launcher(false);
            l.MeasureRoutes();
            List<string> rows = new List<string>();
            // Row 0 is the automatic entry, then one row per route.
            for (int i = 0; i <= l.routes.Count; i++) rows.Add(l.RouteText(i));
            File.WriteAllLines(args[1], rows.ToArray());
            return;
        }
        Application.Run(new Launcher(true));
    }
}
