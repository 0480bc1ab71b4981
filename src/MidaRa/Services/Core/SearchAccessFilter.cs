using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading;
using MidaRa.Search.Models;
using MediaBrowser.Controller.Entities;
using MediaBrowser.Controller.Library;
using MediaBrowser.Model.Data;

namespace MidaRa.Services.Core;

/// <summary>
/// Restricts search results to items the calling user can see.
/// </summary>
public static class SearchAccessFilter
{
    /// <summary>
    /// Looked up once. When it is null, only queries for a non-null user fail, in
    /// WithSearchPredication.
    /// </summary>
    private static readonly PropertyInfo? WasSearchedProperty = typeof(InternalItemsQuery).GetProperty("WasSearched");

    /// <summary>
    /// Resolves a string user id; null when it doesn't parse.
    /// </summary>
    public static User? ResolveUser(IUserManager userManager, string? userId)
    {
        // Null manager, blank id or a non-Guid string all give null without a lookup.
        return userManager != null
            && !string.IsNullOrWhiteSpace(userId)
            && Guid.TryParse(userId, out var guid)
                ? userManager.GetUserById(guid)
                : null;
    }

    /// <summary>
    /// Resolves a parentId to a Folder. Accepts both a numeric internal id and a Guid.
    /// Throws if the id names a non-Folder.
    /// </summary>
    public static Folder? ResolveScope(ILibraryManager libraryManager, string? parentId)
    {
        if (string.IsNullOrWhiteSpace(parentId))
        {
            return null;
        }

        BaseItem? item = null;
        // Strings of 32 or more characters go straight to Guid parsing. A numeric string that
        // names no item does not fall back to Guid parsing.
        if (parentId.Length < 32 && long.TryParse(parentId, NumberStyles.Integer, CultureInfo.InvariantCulture, out var internalId))
        {
            item = libraryManager.GetItemById(internalId);
        }
        else if (Guid.TryParse(parentId, out var guid))
        {
            item = libraryManager.GetItemById(guid);
        }

        // An id that matches nothing gives null, the same as no parentId, so Filter then applies
        // no scope restriction.
        if (item is null)
        {
            return null;
        }

        return item as Folder ?? throw new InvalidOperationException("Scope is not a folder.");
    }

    /// <summary>
    /// True when the user's visibility needs no actual library query — full-access policy.
    /// </summary>
    public static bool SeesEverything(User user)
    {
        var policy = user.Policy;
        // Every condition must hold. Any excluded subfolder, rating cap, inclusive tag mode or tag
        // list forces filtering. Null and empty arrays count alike.
        return policy.EnableAllFolders
            && IsEmpty(policy.ExcludedSubFolders)
            && !policy.MaxParentalRating.HasValue
            && !policy.IsTagBlockingModeInclusive
            && IsEmpty(policy.BlockedTags)
            && IsEmpty(policy.IncludeTags);
    }

    public static bool NeedsFiltering(User? user, Folder? scope)
    {
        // A null user with no scope skips filtering entirely.
        return scope != null || (user != null && !SeesEverything(user));
    }

    public static List<SearchResult> Filter(
        List<SearchResult> results,
        ILibraryManager libraryManager,
        User? user,
        Folder? scope,
        CancellationToken cancellationToken)
    {
        if (results.Count == 0 || !NeedsFiltering(user, scope))
        {
            // Returns the caller's own list, not a copy.
            return results;
        }

        if (scope != null)
        {
            // With a scope, membership in the scope's id set decides. Results whose Id is not a
            // Guid are dropped unless requestable.
            var inScope = GetScopeIds(libraryManager, user, scope, cancellationToken);
            return results.Where(r => r.Type == SeerrStyleConstants.RequestableItemType
                || (Guid.TryParse(r.Id, out var id) && inScope.Contains(id))).ToList();
        }

        // `user` is non-null here: NeedsFiltering returned false for a null user with no scope,
        // and a null scope returned above.
        var resolved = new List<(SearchResult Result, long InternalId)>(results.Count);
        HashSet<long> visible;
        // Pin id resolution to one read snapshot.
        using var dtx = libraryManager.GetReadDataContext(cancellationToken);
        // Id resolution and the visibility query share this transaction.
        dtx.BeginTransaction();
        try
        {
            foreach (var item in results)
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (item.Type == SeerrStyleConstants.RequestableItemType)
                {
                    // Requestable items are Seerr-global and never recorded in the local MidaRa index.
                    resolved.Add((item, 0));
                    continue;
                }

                var internalId = ResolveInternalId(libraryManager, item.Id, dtx);
                // Results whose id resolves to 0 are dropped, so they never reach the visibility
                // check.
                if (internalId != 0)
                {
                    resolved.Add((item, internalId));
                }
            }

            var items = resolved.Where(r => r.Result.Type != SeerrStyleConstants.RequestableItemType)
                .Select(r => (r.InternalId, r.Result.Type)).ToList();
            visible = GetVisibleInternalIds(libraryManager, user!, items, dtx, cancellationToken);
            dtx.CommitTransaction();
        }
        catch
        {
            dtx.RollbackTransaction();
            throw;
        }

        var filtered = new List<SearchResult>(resolved.Count);
        // Output keeps the input order.
        foreach (var (result, internalId) in resolved)
        {
            // Requestable items bypass the library-membership check entirely.
            if (result.Type == SeerrStyleConstants.RequestableItemType || visible.Contains(internalId))
            {
                filtered.Add(result);
            }
        }

        return filtered;
    }

    /// <summary>
    /// Yields the queries to run: a single one for a null user, otherwise one with WasSearched
    /// set to true and one with it set to false.
    /// </summary>
    private static IEnumerable<InternalItemsQuery> WithSearchPredication(User? user, Func<InternalItemsQuery> createQuery)
    {
        if (user == null)
        {
            yield return createQuery();
            yield break;
        }

        if (WasSearchedProperty == null)
        {
            throw new InvalidOperationException("WasSearched property not found — was internal API changed or removed?");
        }

        // Querying both values and taking the union means WasSearched never narrows the set.
        foreach (var wasSearched in new[] { true, false })
        {
            var query = createQuery();
            WasSearchedProperty.SetValue(query, wasSearched);
            yield return query;
        }
    }

    /// <summary>
    /// Memoized per (user, scope, types) for a short time to keep a client's search burst to one
    /// computation.
    /// </summary>
    private static readonly TimeSpan ScopeTtl = TimeSpan.FromSeconds(30);
    /// <summary>
    /// The key includes the enabled types, so changing them starts a new entry. A null user is
    /// keyed as 0.
    /// </summary>
    private static readonly ConcurrentDictionary<(long UserId, long ScopeId, string Types), (HashSet<Guid> Ids, long ExpiresAt)> ScopeCache = new();
    private const int ScopeCacheCapacity = 16;

    private static HashSet<Guid> GetScopeIds(
        ILibraryManager libraryManager,
        User? user,
        Folder scope,
        CancellationToken cancellationToken)
    {
        var types = new TypeFilterService().GetEnabledTypes().ToArray();
        var key = (user?.InternalId ?? 0, scope.InternalId, string.Join(",", types));
        // TickCount64 is monotonic milliseconds, so wall-clock changes do not affect expiry.
        var now = Environment.TickCount64;
        // Expired entries are not removed here; they are overwritten when recomputed.
        if (ScopeCache.TryGetValue(key, out var cached) && cached.ExpiresAt > now)
        {
            return cached.Ids;
        }

        var ids = new HashSet<Guid>();
        foreach (var query in WithSearchPredication(user, () => new InternalItemsQuery(user)
            {
                Recursive = true,
                Parent = scope,
                IncludeItemTypes = types,
                GroupByPresentationUniqueKey = false
            }))
        {
            cancellationToken.ThrowIfCancellationRequested();
            ids.UnionWith(libraryManager.GetItemIds(query));
        }

        // Bounded by one entry per recently active scope. Prune beyond that so clients that send
        // fresh scope ids cannot grow the cache without limit.
        if (ScopeCache.Count > ScopeCacheCapacity)
        {
            // The check runs before the insert, so the cache peaks at 17 entries. A new key
            // arriving at 17 clears it and leaves 1.
            ScopeCache.Clear();
        }

        // Concurrent callers may compute the same key twice; the last write wins.
        ScopeCache[key] = (ids, now + (long)ScopeTtl.TotalMilliseconds);
        return ids;
    }

    private static long SearchInternalId(string guid)
    {
        // 0 means unknown, including when the plugin or its engine is absent.
        return Plugin.Instance?.SearchEngine?.GetInternalId(guid) ?? 0;
    }

    /// <summary>
    /// Guid-to-internal-id mapping does not change, so one resolution serves a whole burst
    /// of client requests. The cache is cleared once it grows past its cap.
    /// </summary>
    private static readonly ConcurrentDictionary<string, long> InternalIdCache = new(StringComparer.OrdinalIgnoreCase);
    private const int InternalIdCacheCapacity = 50000;

    /// <summary>
    /// Runs inside the caller's transaction so a fresh statement does not open one per result.
    /// </summary>
    private static long ResolveInternalId(ILibraryManager libraryManager, string guid, IDataContext dtx)
    {
        // Lookups ignore case, matching the cache's comparer.
        if (InternalIdCache.TryGetValue(guid, out var cached))
        {
            return cached;
        }

        var fromEngine = SearchInternalId(guid);
        if (fromEngine != 0)
        {
            // Engine hits are not copied into the cache.
            return fromEngine;
        }

        // Non-Guid strings return 0 without touching the database.
        if (!Guid.TryParse(guid, out _))
        {
            return 0;
        }

        var internalId = libraryManager.GetInternalId(guid, dtx);
        // Zero is never cached, so a missing item is queried again on every call.
        if (internalId != 0)
        {
            if (InternalIdCache.Count > InternalIdCacheCapacity)
            {
                InternalIdCache.Clear();
            }

            InternalIdCache[guid] = internalId;
        }

        return internalId;
    }

    /// <summary>
    /// Resolves and remembers a search result's internal id when the index feed didn't already carry it.
    /// </summary>
    internal static long ResolveAndRemember(ILibraryManager libraryManager, string guid, CancellationToken cancellationToken)
    {
        // Drop any stale entry before resolving, or it would mask the fresh 0.
        InternalIdCache.TryRemove(guid, out _);

        // The stale entry is removed even when the guid does not parse.
        if (!Guid.TryParse(guid, out _))
        {
            return 0;
        }

        long internalId;
        using (var dtx = libraryManager.GetReadDataContext(cancellationToken))
        {
            dtx.BeginTransaction();
            try
            {
                internalId = libraryManager.GetInternalId(guid, dtx);
                dtx.CommitTransaction();
            }
            catch
            {
                dtx.RollbackTransaction();
                throw;
            }
        }

        if (internalId != 0)
        {
            InternalIdCache[guid] = internalId;
            // Writing the id back to the engine lets later SearchInternalId calls answer without
            // the database.
            Plugin.Instance?.SearchEngine?.SetInternalIds(new Dictionary<string, long> { [guid] = internalId });
        }

        return internalId;
    }

    /// <summary>
    /// Resolves many guids at once. Those already in the cache, or already in the index, cost nothing.
    /// The rest share one read transaction.
    /// </summary>
    internal static long[] ResolveInternalIds(
        ILibraryManager libraryManager,
        IReadOnlyList<string> guids,
        CancellationToken cancellationToken)
    {
        // Parallel to guids; a slot stays 0 when its guid cannot be resolved.
        var result = new long[guids.Count];
        var todo = new List<int>();

        for (var i = 0; i < guids.Count; i++)
        {
            if (InternalIdCache.TryGetValue(guids[i], out var cached))
            {
                result[i] = cached;
                continue;
            }

            var fromEngine = SearchInternalId(guids[i]);
            if (fromEngine != 0)
            {
                result[i] = fromEngine;
                continue;
            }

            todo.Add(i);
        }

        if (todo.Count == 0)
        {
            return result;
        }

        using (var dtx = libraryManager.GetReadDataContext(cancellationToken))
        {
            dtx.BeginTransaction();
            try
            {
                foreach (var i in todo)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // ResolveInternalId checks the cache and engine again before reaching the
                    // database.
                    result[i] = ResolveInternalId(libraryManager, guids[i], dtx);
                }

                dtx.CommitTransaction();
            }
            catch
            {
                dtx.RollbackTransaction();
                throw;
            }
        }

        return result;
    }

    /// <summary>
    /// Memoized on (user, item) for a short time, so a client that re-fetches many pages
    /// does not replay a recursive query per page.
    /// </summary>
    private static readonly TimeSpan VisibilityTtl = TimeSpan.FromSeconds(30);
    private static readonly ConcurrentDictionary<(long UserId, long ItemId), (bool Visible, long ExpiresAt)> VisibilityCache = new();
    private const int VisibilityCacheCapacity = 20000;

    private static HashSet<long> GetVisibleInternalIds(
        ILibraryManager libraryManager,
        User user,
        List<(long InternalId, string Type)> items,
        IDataContext dtx,
        CancellationToken cancellationToken)
    {
        var visible = new HashSet<long>();
        if (items.Count == 0)
        {
            return visible;
        }

        var now = Environment.TickCount64;

        // Only the ids without a fresh cached answer go to the database.
        var unresolved = new List<(long InternalId, string Type)>();
        foreach (var item in items)
        {
            // Every item is compared against the same captured time, so one call sees a consistent
            // expiry.
            if (VisibilityCache.TryGetValue((user.InternalId, item.InternalId), out var cached) && cached.ExpiresAt > now)
            {
                if (cached.Visible)
                {
                    visible.Add(item.InternalId);
                }
            }
            else
            {
                unresolved.Add(item);
            }
        }

        if (unresolved.Count == 0)
        {
            return visible;
        }

        var itemIds = unresolved.Select(i => i.InternalId).Distinct().ToArray();
        // One query covers all types. An id matches if its type is in the combined list, not only
        // its own result's type.
        var typeNames = unresolved.Select(i => i.Type).Distinct().ToArray();

        var root = libraryManager.GetUserRootFolder();

        var visibleById = new HashSet<long>();
        foreach (var q in WithSearchPredication(user, () => new InternalItemsQuery(user)
            {
                Recursive = true,
                ItemIds = itemIds,
                IncludeItemTypes = typeNames,
                GroupByPresentationUniqueKey = false
            }))
        {
            visibleById.UnionWith(root.GetItemIdList(q, dtx, cancellationToken));
        }

        // Cleared before this batch is written, so one large batch can push the count well past
        // the cap.
        if (VisibilityCache.Count > VisibilityCacheCapacity)
        {
            VisibilityCache.Clear();
        }

        // Every queried id gets a definite answer, visible or not.
        var expiresAt = now + (long)VisibilityTtl.TotalMilliseconds;
        // Ids the query did not return are cached as invisible for 30 seconds, so newly visible
        // items can appear late.
        foreach (var id in itemIds)
        {
            var isVisible = visibleById.Contains(id);
            VisibilityCache[(user.InternalId, id)] = (isVisible, expiresAt);
            if (isVisible)
            {
                visible.Add(id);
            }
        }

        return visible;
    }

    private static bool IsEmpty(string[]? values)
    {
        return values == null || values.Length == 0;
    }
}
