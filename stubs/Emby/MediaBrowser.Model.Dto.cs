// Stand-in for Emby's SDK (only the members MidaRa calls; no behaviour).
using MediaBrowser.Model.Entities;
using MediaBrowser.Model.Users;

namespace MediaBrowser.Model.Dto
{
    public class BaseItemDto
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Type { get; set; }
        public string MediaType { get; set; }
        public string Overview { get; set; }
        public string ServerId { get; set; }
        public int? ProductionYear { get; set; }
        public double? PrimaryImageAspectRatio { get; set; }
        public Dictionary<ImageType, string> ImageTags { get; set; } = new();
        public string[] BackdropImageTags { get; set; } = Array.Empty<string>();
        public UserItemDataDto UserData { get; set; }
    }

    public class UserDto
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public bool HasPassword { get; set; }
        public DateTimeOffset? LastLoginDate { get; set; }
        public DateTimeOffset? LastActivityDate { get; set; }
        public UserPolicy Policy { get; set; }
    }

    public class UserItemDataDto
    {
        public bool IsFavorite { get; set; }
        public bool Played { get; set; }
        public string Key { get; set; }
        public int? UnplayedItemCount { get; set; }
    }
}
