/*
 * Holds inverted lookups from genre, person, tag and studio names to sets of long ids, matched
 * ignoring case, plus a list of popular candidate items.
 */
using System;
using System.Collections.Generic;

namespace MidaRa.Models;

public sealed class FeatureIndex
{
        public Dictionary<string, HashSet<long>> Genres { get; } = new(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, HashSet<long>> People { get; } = new(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, HashSet<long>> Tags { get; } = new(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, HashSet<long>> Studios { get; } = new(StringComparer.OrdinalIgnoreCase);

        public List<RecommendedItem> PopularCandidates { get; } = new();
}
