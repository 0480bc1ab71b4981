// Stand-in for Emby Server's internal API services that MidaRa patches with Harmony (looked up by these exact
// type, method, parameter and request names): Emby.Api.UserLibrary.* and Emby.Api.Images.ImageService, giving
// Emby's plain answers from the library.
using System.Runtime.CompilerServices;
using EmbyHost;
using EmbyHost.Api;
using MediaBrowser.Common.Extensions;
using MediaBrowser.Controller.Api;
using MediaBrowser.Controller.Entities;
using MediaBrowser.Controller.Net;
using MediaBrowser.Model.Dto;
using MediaBrowser.Model.Entities;
using MediaBrowser.Model.IO;
using MediaBrowser.Model.Querying;
using MediaBrowser.Model.Services;

namespace Emby.Api.UserLibrary
{
    [Route("/Users/{UserId}/Items", "GET")]
    public class GetItems : BaseItemsRequest { }

    [Route("/Users/{UserId}/Items/{Id}", "GET")]
    public class GetItem { public string UserId { get; set; } public string Id { get; set; } }

    [Route("/Users/{UserId}/FavoriteItems/{Id}", "POST")]
    public class MarkFavoriteItem { public string UserId { get; set; } public string Id { get; set; } }

    [Route("/Users/{UserId}/FavoriteItems/{Id}", "DELETE")]
    public class UnmarkFavoriteItem { public string UserId { get; set; } public string Id { get; set; } }

    [Route("/Users/{UserId}/Items/{Id}/SpecialFeatures", "GET")]
    public class GetSpecialFeatures { public string UserId { get; set; } public string Id { get; set; } }

    [Route("/Users/{UserId}/Items/{Id}/LocalTrailers", "GET")]
    public class GetLocalTrailers { public string UserId { get; set; } public string Id { get; set; } }

    [Route("/Videos/{Id}/AdditionalParts", "GET")]
    public class GetAdditionalParts { public string Id { get; set; } public string UserId { get; set; } }

    [Route("/Users/{UserId}/HomeSections", "GET")]
    public class GetHomeSections { public string UserId { get; set; } }

    [Route("/Users/{UserId}/Sections/{SectionId}/Items", "GET")]
    public class GetSectionItems : BaseItemsRequest { public string SectionId { get; set; } }

    public class ItemsService : HostApiService
    {
        public ItemsService(Host host) : base(host) { }

        /// <summary>The user's visible items: name contains SearchTerm, of IncludeItemTypes, under ParentId; paged.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public object Get(GetItems request)
        {
            var user = GetUserForRequest(request.UserId, false);
            var parent = string.IsNullOrEmpty(request.ParentId) ? null
                : Host.Library.Find(request.ParentId) ?? throw new ResourceNotFoundException($"Parent {request.ParentId} not found.");
            var types = (request.IncludeItemTypes ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            var items = Host.Library.GetItemList(new InternalItemsQuery(user) { Recursive = true, Parent = parent, IncludeItemTypes = types })
                .Where(i => string.IsNullOrEmpty(request.SearchTerm) || (i.Name ?? "").Contains(request.SearchTerm, StringComparison.OrdinalIgnoreCase))
                .ToList();
            return Page(items, request, user);
        }
    }

    public class UserLibraryService : HostApiService
    {
        public UserLibraryService(Host host) : base(host) { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public object Get(GetItem request)
        {
            var user = GetUserForRequest(request.UserId, false);
            return Host.Dto.GetDto(FindItem(request.Id, user), GetDtoOptions(AuthorizationContext, request), user);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public object Post(MarkFavoriteItem request) => SetFavorite(request.UserId, request.Id, true);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public object Any(UnmarkFavoriteItem request) => SetFavorite(request.UserId, request.Id, false);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public object Get(GetSpecialFeatures request) => NoExtras(request.UserId, request.Id);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public object Get(GetLocalTrailers request) => NoExtras(request.UserId, request.Id);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public object Get(GetAdditionalParts request)
        {
            FindItem(request.Id, GetUserForRequest(request.UserId, true));
            return new QueryResult<BaseItemDto>();
        }

        private object SetFavorite(string userId, string id, bool favorite)
        {
            var user = GetUserForRequest(userId, false);
            var item = FindItem(id, user);
            Host.UserData.Update(user, item, d => d.IsFavorite = favorite);
            return Host.UserData.GetUserDataDto(item, user);
        }

        /// <summary>
        /// Special features and local trailers come back as an empty list here once the item is
        /// found; Emby returns the item's extras of the requested kind.
        /// </summary>
        private object NoExtras(string userId, string id)
        {
            FindItem(id, GetUserForRequest(userId, false));
            return Array.Empty<BaseItemDto>();
        }
    }

    public class ContentService : HostApiService
    {
        private static readonly string[] RowTypes = { "Movie", "Series" };

        public ContentService(Host host) : base(host) { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public object Get(GetHomeSections request)
        {
            // The same two rows come back for every user here; Emby builds the home sections from
            // each user's home screen settings.
            GetUserForRequest(request.UserId, false);
            return new[]
            {
                new ContentSection { Id = "latest", Name = "Latest Media", SectionType = "latestmedia", ItemTypes = RowTypes },
                new ContentSection { Id = "resume", Name = "Continue Watching", SectionType = "resume", ItemTypes = RowTypes },
            };
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public object Get(GetSectionItems request)
        {
            var user = GetUserForRequest(request.UserId, false);
            var items = request.SectionId switch
            {
                "latest" => Host.Library.GetItemList(new InternalItemsQuery(user)
                    { Recursive = true, IncludeItemTypes = RowTypes, OrderBy = new[] { ("DateCreated", SortOrder.Descending) } }),
                "resume" => Host.Library.GetItemList(new InternalItemsQuery(user)
                    { Recursive = true, IsResumable = true, OrderBy = new[] { (ItemSortBy.DatePlayed, SortOrder.Descending) } }),
                _ => Array.Empty<BaseItem>(),
            };
            return Page(items, request, user);
        }
    }
}

namespace Emby.Api.Images
{
    [Route("/Items/{Id}/Images/{Type}", "GET")]
    [Route("/Items/{Id}/Images/{Type}", "HEAD")]
    [Unauthenticated]
    public class GetItemImage
    {
        public string Id { get; set; }
        public ImageType Type { get; set; }
        public string Format { get; set; }
        public int? Width { get; set; }
        public int? Height { get; set; }
        public int? MaxWidth { get; set; }
        public int? MaxHeight { get; set; }
    }

    public class ImageService : HostApiService
    {
        public ImageService(Host host) : base(host) { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public object Get(GetItemImage request) => Image(request, false);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public object Head(GetItemImage request) => Image(request, true);

        /// <summary>The item's image file through ResultFactory.GetStaticResult; no item or no image: 404.</summary>
        private object Image(GetItemImage request, bool head)
        {
            var item = Host.Library.Find(request.Id);
            // Only Primary images are found here, and Format, Width, Height, MaxWidth and
            // MaxHeight are ignored, so the stored file goes out unchanged; Emby also serves the
            // other image types and resizes or converts images on request.
            var path = item != null && request.Type == ImageType.Primary ? Host.Library.ImagePath(item) : null;
            if (path == null) throw new ResourceNotFoundException($"Item {request.Id} has no {request.Type} image.");
            var length = new FileInfo(path).Length;
            return ResultFactory.GetStaticResult(Request, new StaticResultOptions
            {
                CacheKey = item.Id,
                ContentType = Path.GetExtension(path).ToLowerInvariant() switch { ".png" => "image/png", ".webp" => "image/webp", _ => "image/jpeg" },
                CacheDuration = TimeSpan.FromDays(1),
                ContentLength = length,
                IsHeadRequest = head,
                ContentFactory = (offset, _, _) =>
                {
                    var stream = File.OpenRead(path);
                    stream.Seek(offset, SeekOrigin.Begin);
                    return Task.FromResult(new StreamHandler { Stream = stream, Length = length - offset, TotalLength = length });
                },
            });
        }
    }
}
