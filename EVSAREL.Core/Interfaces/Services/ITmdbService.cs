/*
 * Looks up movie or series metadata from a raw playlist title; both results are nullable, so
 * callers must handle no match.
 */
using System.Threading;
using System.Threading.Tasks;
using EVSAREL.Core.Models.Tmdb;

namespace EVSAREL.Core.Interfaces.Services;

public interface ITmdbService
{
  Task<TmdbMovieInfo?> TryGetMovieAsync(string rawTitle, CancellationToken ct = default);
  Task<TmdbSeriesInfo?> TryGetSeriesAsync(string rawTitle, CancellationToken ct = default);
}
