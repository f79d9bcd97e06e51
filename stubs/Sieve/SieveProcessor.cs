// Stand-in for the Sieve package (not served here): applies a SieveModel to an IQueryable as
// expression trees, so that filtering, sorting and paging run in the database.
using System.ComponentModel;
using System.Linq.Expressions;
using System.Reflection;
using Sieve.Models;

namespace Sieve.Services;

public interface ISieveProcessor
{
    IQueryable<TEntity> Apply<TEntity>(SieveModel model, IQueryable<TEntity> source, object[]? dataForCustomMethods = null,
        bool applyFiltering = true, bool applySorting = true, bool applyPagination = true);
}

public class SieveProcessor : ISieveProcessor
{
    public IQueryable<TEntity> Apply<TEntity>(SieveModel model, IQueryable<TEntity> source, object[]? dataForCustomMethods = null,
        bool applyFiltering = true, bool applySorting = true, bool applyPagination = true)
    {
        if (applyFiltering)
            foreach (var filter in Split(model.Filters))
            {
                var parts = filter.Split("==", 2);
                var entity = Expression.Parameter(typeof(TEntity), "x");
                var property = Expression.Property(entity, Property<TEntity>(parts[0]));
                var value = TypeDescriptor.GetConverter(property.Type).ConvertFromInvariantString(parts[1]);
                var equal = Expression.Equal(property, Expression.Constant(value, property.Type));
                source = source.Where(Expression.Lambda<Func<TEntity, bool>>(equal, entity));
            }

        if (applySorting)
        {
            var first = true;
            foreach (var sort in Split(model.Sorts))
            {
                var descending = sort.StartsWith('-');
                var entity = Expression.Parameter(typeof(TEntity), "x");
                var property = Expression.Property(entity, Property<TEntity>(sort.TrimStart('-')));
                var method = (first ? "OrderBy" : "ThenBy") + (descending ? "Descending" : "");
                source = source.Provider.CreateQuery<TEntity>(Expression.Call(typeof(Queryable), method,
                    [typeof(TEntity), property.Type], source.Expression, Expression.Quote(Expression.Lambda(property, entity))));
                first = false;
            }
        }

        if (applyPagination && model.PageSize is > 0)
            source = source.Skip(((model.Page ?? 1) - 1) * model.PageSize.Value).Take(model.PageSize.Value);

        return source;
    }

    private static string[] Split(string? terms) =>
        terms?.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries) ?? [];

    /// <summary>
    /// This stub accepts any public property, matched without regard to case, and throws on an
    /// unknown name. The Sieve package uses only properties marked for filtering or sorting through
    /// its attribute or fluent mapping.
    /// </summary>
    private static PropertyInfo Property<TEntity>(string name) =>
        typeof(TEntity).GetProperty(name.Trim(), BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase)
        ?? throw new ArgumentException($"{typeof(TEntity).Name} has no property {name}.");
}
