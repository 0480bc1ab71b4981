// Stand-in for Emby's SDK (only the members MidaRa calls; no behaviour).
namespace MediaBrowser.Model.Drawing
{
    public struct ImageSize
    {
        public ImageSize(double width, double height) { Width = width; Height = height; }
        public double Width { get; set; }
        public double Height { get; set; }
    }
}
