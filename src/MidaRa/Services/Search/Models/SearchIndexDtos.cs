/*
 * Carries library items toward the search index. The base type holds the type, path and internal
 * id, and the derived type adds the name and original title in raw and normalized form.
 */
namespace MidaRa.Services.Search.Models
{
    internal class SourceContentDto
    {
        public required string Type { get; set; }
        public string Path { get; set; }
        public long InternalId { get; set; }
    }

    internal class SearchableContentDto : SourceContentDto
    {
        public string Name { get; set; }
        public string OriginalTitle { get; set; }
        public string NormalizedName { get; set; }
        public string NormalizedOriginalTitle { get; set; }
    }
}
