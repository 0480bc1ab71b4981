// Stand-in for Emby's SDK (only the members MidaRa calls; no behaviour).
using MediaBrowser.Controller.Entities;
using MediaBrowser.Model.Dto;
using MediaBrowser.Model.Querying;

namespace MediaBrowser.Controller.Dto
{
    public interface IDtoService
    {
        BaseItemDto[] GetBaseItemDtos(BaseItem[] items, DtoOptions options, User user);
    }

    public class DtoOptions
    {
        public ItemFields[] Fields { get; set; } = Array.Empty<ItemFields>();
        public int ImageTypeLimit { get; set; }
        public bool EnableImages { get; set; }
        public bool EnableUserData { get; set; }
    }
}
