// Stand-in for Emby's SDK (only the members MidaRa calls; no behaviour).
namespace MediaBrowser.Model.Entities
{
    public enum ImageType
    {
        Primary,
        Art,
        Backdrop,
        Banner,
        Logo,
        Thumb,
        Disc,
        Box,
        Screenshot,
        Menu,
        Chapter,
        BoxRear
    }

    public enum SortOrder
    {
        Ascending,
        Descending
    }

    public enum PersonType
    {
        Actor,
        Director,
        Composer,
        Writer,
        GuestStar,
        Producer,
        Conductor,
        Lyricist
    }

    public enum MetadataProvider
    {
        Imdb = 2,
        Tmdb = 3,
        Tvdb = 4
    }

    public enum ExtraType
    {
        Unknown,
        Clip,
        Trailer,
        BehindTheScenes,
        DeletedScene,
        Interview,
        Scene,
        Sample,
        ThemeSong,
        ThemeVideo,
        Featurette,
        Short
    }

    public enum BaseItemKind
    {
        Movie,
        Episode
    }

    public class VirtualFolderInfo
    {
        public string Name { get; set; }
        public string ItemId { get; set; }
        public string[] Locations { get; set; } = Array.Empty<string>();
    }

    public class ContentSection
    {
        public string Name { get; set; }
        public string CustomName { get; set; }
        public string Id { get; set; }
        public string SectionType { get; set; }
        public string[] ItemTypes { get; set; } = Array.Empty<string>();
        public string[] Monitor { get; set; } = Array.Empty<string>();
        public string[] ExcludedFolders { get; set; } = Array.Empty<string>();
    }
}
