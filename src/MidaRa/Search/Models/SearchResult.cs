/*
 * Holds one search hit as it is returned to clients: a required Id, Name and Type, a Score, and
 * optional display data. Image tags are kept as JSON strings.
 */
using System.Text.Json.Serialization;

namespace MidaRa.Search.Models
{
    public class SearchResult
    {
        public required string Id { get; set; }
        public required string Name { get; set; }
        public string OriginalTitle { get; set; }
        public required string Type { get; set; }
        public float Score { get; set; }
        public int? ProductionYear { get; set; }
        public double? PrimaryImageAspectRatio { get; set; }
        public string ImageTagsJson { get; set; }
        public string BackdropImageTagsJson { get; set; }
        public string ServerId { get; set; }
        public string MediaType { get; set; }
    }
}
