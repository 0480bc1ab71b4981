/*
 * Selects whether TMDB results are limited to movies, limited to series, or include both.
 */
namespace MidaRa.Models;

public enum TmdbMediaTypeFilter
{
    Both,
    Movies,
    Series
}
