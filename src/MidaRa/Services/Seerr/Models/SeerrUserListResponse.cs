using System.Collections.Generic;
using System.Text.Json.Serialization;
using MidaRa.Models;

namespace MidaRa.Services.Seerr.Models
{
    /// <summary>
    /// Response from Seerr GET /user endpoint.
    /// </summary>
    public class SeerrUserListResponse
    {
        /// <summary>
        /// Starts empty, so a response without results gives an empty list, not null.
        /// </summary>
        [JsonPropertyName("results")]
        public List<SeerrUser> Results { get; set; } = new List<SeerrUser>();
    }
}
