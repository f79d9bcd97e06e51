using dalrimex.Sieve.Models;
using global::Sieve.Models;
using global::Sieve.Services;
using Microsoft.EntityFrameworkCore;

namespace dalrimex.Sieve.Extensions;

public static class QueryableExtensions
{
    /// <summary>
    /// Filters and sorts the query, counts what it matches, then reads the requested page; each step
    /// runs in the database.
    /// </summary>
    public static async Task<ListResponse<T>> ApplyAndGetPaginationAsync<T>(
        this IQueryable<T> query,
        SieveModel sieveModel,
        ISieveProcessor sieveProcessor,
        CancellationToken cancellationToken = default)
    {
        var filtered = sieveProcessor.Apply(sieveModel, query, applyPagination: false);
        var totalCount = await filtered.CountAsync(cancellationToken);
        var data = await sieveProcessor
            .Apply(sieveModel, filtered, applyFiltering: false, applySorting: false)
            .ToListAsync(cancellationToken);

        return new ListResponse<T> { Data = data, Pagination = new Pagination { TotalCount = totalCount } };
    }
}
