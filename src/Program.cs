using System.Web.Script.Serialization;
using System.Windows.Forms;

internal class Mode
{
    public string Label;
    public string Windowed;
    public string FullScreen;
}

internal class Route
{
    public string Label;
    public string Host;
    public int Extra;
}

internal class NewsItem
{
    public string Date;
    public string Category;
    public string Title;
    public string Url;
}
