/*
 * Gathers the (type, method, request type) triple of every hooked endpoint into one sequence.
 * ItemDetailsPatcher's four-part targets are cut down to their first two parts, and their type is
 * fixed to UserLibraryService.
 */
using System.Collections.Generic;
using System.Linq;

namespace MidaRa.Patching
{
    internal static class EmbyPatchTargets
    {
        internal static IEnumerable<(string, string, string)> All => ItemTypesEndpointPatcher.Targets
            .Concat(ItemDetailsPatcher.Targets.Select(t =>
            {
                var (methodName, requestType, _, _) = t;
                return ("Emby.Api.UserLibrary.UserLibraryService", methodName, requestType);
            }))
            .Concat(ItemImagesPatcher.Targets)
            .Append(HomeSectionItemsPatcher.Target)
            .Append(HomeSectionsPatcher.Target);
    }
}
