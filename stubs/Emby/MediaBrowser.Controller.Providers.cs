// Stand-in for Emby's SDK (only the members MidaRa calls; no behaviour).
using MediaBrowser.Controller.Entities;
using MediaBrowser.Model.Drawing;
using MediaBrowser.Model.Entities;

namespace MediaBrowser.Controller.Providers
{
    public interface IImageEnhancer
    {
        MetadataProviderPriority Priority { get; }
        bool Supports(BaseItem item, ImageType imageType);
        string GetConfigurationCacheKey(BaseItem item, ImageType imageType);
        EnhancedImageInfo GetEnhancedImageInfo(BaseItem item, string inputFile, ImageType imageType, int imageIndex);
        ImageSize GetEnhancedImageSize(BaseItem item, ImageType imageType, int imageIndex, ImageSize originalSize);
        Task EnhanceImageAsync(BaseItem item, string inputFile, string outputFile, ImageType imageType, int imageIndex, CancellationToken cancellationToken);
    }

    public enum MetadataProviderPriority
    {
        First = 1,
        Second = 2,
        Third = 3,
        Last = 999
    }

    public class EnhancedImageInfo
    {
        public bool RequiresTransparency { get; set; }
    }
}
