/*
 * Renders the launcher's picture twice, plain and while updating, and compares bar pixels with the
 * skin's bar images.
 */
using System.IO;
using Xunit;

public class RenderTests
{
    [Fact]
    public void The_picture_has_the_background_size_and_updating_fills_the_bars_to_the_share_done()
    {
        string dir = Exe.FreshCopy();
        Exe.Run(dir, "--render", "plain.png");
        Exe.Run(dir, "--render", "updating.png", "news", "--updating");
        var skin = Exe.Png(Path.Combine(dir, "launcher", "skin", "background.png"));
        // The reference colours are the top-left pixels of the full and empty bar images.
        var full = Exe.Png(Path.Combine(dir, "launcher", "skin", "bar_full.png")).At(0, 0);
        var empty = Exe.Png(Path.Combine(dir, "launcher", "skin", "bar_empty.png")).At(0, 0);
        var plain = Exe.Png(Path.Combine(dir, "plain.png"));
        var updating = Exe.Png(Path.Combine(dir, "updating.png"));

        Assert.Equal((skin.W, skin.H), (plain.W, plain.H));
        // Without an updater both bars are full; while updating, the files bar
        // (x 40 to 440) is full to 35 % and the total bar to 62 %.
        Assert.Equal(full, plain.At(300, 396));
        Assert.Equal(full, plain.At(300, 426));
        // 35 % of the 400-pixel bar ends at x 180 and 62 % ends at x 288, so 150 and 270 lie
        // inside the filled parts and 200 and 300 lie past them.
        Assert.Equal(full, updating.At(150, 396));
        Assert.Equal(empty, updating.At(200, 396));
        Assert.Equal(full, updating.At(270, 426));
        Assert.Equal(empty, updating.At(300, 426));
    }
}
