/*
 * Answers a get-all command with a series of paged replies. Each loop pass builds a Sieve query
 * for the next page of 100 rows sorted by SortValues and sends it through MediatR. It then maps
 * the rows to TMessage and replies with page and messageTotal headers, so the requester can tell
 * when it has every page.
 */
using AutoMapper;
using dalrimex.Bus.Saga.Contracts;
using dalrimex.Sieve.Models;
using MassTransit;
using MediatR;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace dalrimex.Bus.Saga
{
    public abstract class ConsumerGetAllBase<
        TConsumeCommand, TConsumeResponse, TMessage,
        TMediatorGetAllQuery, TMediatorResponse>
        : IConsumer<TConsumeCommand>
        where TConsumeCommand : class
        where TConsumeResponse : EntityResponseGetAllBase<TMessage>, new()
        where TMediatorGetAllQuery : GetAllQuerySieve<TMediatorResponse>, new()
    {
        protected ConsumerGetAllBase(IMediator mediator, IMapper mapper, string sortValues)
        {
            Mediator = mediator;
            Mapper = mapper;
            SortValues = sortValues;
        }

        protected IMediator Mediator { get; }
        protected IMapper Mapper { get; }
        protected string SortValues { get; }

        public virtual async Task Consume(ConsumeContext<TConsumeCommand> context)
        {
            await PublishAllEntities(context);
        }

        protected virtual async Task PublishAllEntities(ConsumeContext<TConsumeCommand> context)
        {
            const int pageSize = 100;
            int page = 1;
            // Starting at 1 makes sure the first page is always fetched; after the first query,
            // the real page count replaces it.
            int messageTotal = 1;
            while (page <= messageTotal)
            {
                var mediatorRequest = new TMediatorGetAllQuery();
                mediatorRequest.SieveModel = new global::Sieve.Models.SieveModel
                {
                    PageSize = pageSize,
                    Page = page,
                    Sorts = SortValues
                };

                ListResponse<TMediatorResponse> queryResponse =
                    await Mediator.Send(mediatorRequest, context.CancellationToken);

                // Example: a TotalCount of 250 gives ceiling(2.5) = 3 pages. A TotalCount of 0
                // gives 0, so the loop ends after one empty reply that carries messageTotal 0.
                messageTotal = (int)Math.Ceiling(queryResponse.Pagination.TotalCount / (double)Math.Max(pageSize, 1));

                await context.RespondAsync(
                    new TConsumeResponse { Data = Mapper.Map<IList<TMessage>>(queryResponse.Data) },
                    c =>
                    {
                        c.CorrelationId = context.CorrelationId;
                        // Falls back to Guid.Empty when the incoming message has no correlation
                        // id.
                        c.Message.CorrelationId = context.CorrelationId ?? Guid.Empty;
                        c.Headers.Set("page", page);
                        c.Headers.Set("messageTotal", messageTotal);
                    });

                page++;
            }
        }
    }
}
