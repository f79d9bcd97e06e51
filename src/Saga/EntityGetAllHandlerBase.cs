/*
 * Serves paged get-all queries from a DbContext. The entity set is read without change tracking.
 * The Sieve extension then applies the request's SieveModel filters, sorts and paging, and returns
 * the rows along with pagination data, including the total count that ConsumerGetAllBase uses to
 * work out how many pages there are.
 */
using dalrimex.Bus.Saga.Contracts;
using dalrimex.Sieve.Extensions;
using dalrimex.Sieve.Models;
using MediatR;
using Microsoft.EntityFrameworkCore;
using System.Threading.Tasks;
using System.Threading;
using Sieve.Services;

namespace dalrimex.Bus.Saga
{
    public abstract class EntityGetAllHandlerBase<TDbContext, TQuery, TEntity>
        : IRequestHandler<TQuery, ListResponse<TEntity>>
        where TDbContext : DbContext
        where TQuery : GetAllQuerySieve<TEntity>
        where TEntity : class
    {
        protected EntityGetAllHandlerBase(TDbContext readDbContext, ISieveProcessor sieveProcessor)
        {
            DbContext = readDbContext;
            SieveProcessor = sieveProcessor;
        }

        protected TDbContext DbContext { get; }
        protected ISieveProcessor SieveProcessor { get; }

        public virtual Task<ListResponse<TEntity>> Handle(TQuery request, CancellationToken cancellationToken)
        {
            // AsNoTracking keeps these read-only rows out of the context's change tracker.
            return DbContext.Set<TEntity>()
                .AsNoTracking()
                .ApplyAndGetPaginationAsync(request.SieveModel, SieveProcessor, cancellationToken: cancellationToken);
        }
    }
}
