/*
 * Plain data record for one indexed item: a string id, the names, the type name, the file path and
 * the numeric internal id.
 */
namespace MidaRa.Indexing.Models
{
    public class MediaItem
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string OriginalTitle { get; set; }
        public string Type { get; set; }
        public string Path { get; set; }
        public long InternalId { get; set; }
    }
}
