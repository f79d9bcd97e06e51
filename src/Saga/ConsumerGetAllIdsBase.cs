/*
 * Answers a get-all-ids command with a single reply. It sends a new TMediatorGetAllIdsQuery
 * through MediatR with no paging or sorting and returns all the ids in one message. That message
 * uses the same page and messageTotal headers as the paged get-all consumer.
 */
using MassTransit;
using MediatR;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using AutoMapper;
using dalrimex.CQRS.Base.Query;
using dalrimex.Sieve.Models;

namespace dalrimex.Bus.Saga
{
    public abstract class ConsumerGetAllIdsBase<
        TConsumeCommand, TConsumeIdsResponse,
        TMediatorGetAllIdsQuery, TIds>
        : IConsumer<TConsumeCommand>
        where TConsumeCommand : class
        where TConsumeIdsResponse : EntityResponseGetAllBase<TIds>, new()
        where TMediatorGetAllIdsQuery : QueryBase<IList<TIds>>, new()
    {
        protected ConsumerGetAllIdsBase(IMediator mediator, IMapper mapper, string sortValues)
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
            await PublishAllIds(context);
        }

        protected virtual async Task PublishAllIds(ConsumeContext<TConsumeCommand> context)
        {
            IList<TIds> ids = await Mediator.Send(new TMediatorGetAllIdsQuery(), context.CancellationToken);

            await context.RespondAsync(
                new TConsumeIdsResponse
                {
                    CorrelationId = Guid.NewGuid(),
                    Data = ids
                },
                c =>
                {
                    c.CorrelationId = context.CorrelationId;
                    // Replaces the Guid.NewGuid value set in the body, so the reply carries the
                    // request's correlation id, or Guid.Empty when the request has none.
                    c.Message.CorrelationId = context.CorrelationId ?? Guid.Empty;
                    // Fixed headers of page 1 of 1 let a requester treat this reply as a complete
                    // result.
                    c.Headers.Set("page", 1);
                    c.Headers.Set("messageTotal", 1);
                });
        }
    }
}
