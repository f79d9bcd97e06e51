/*
 * Base MediatR query answered with a ListResponse and driven by a Sieve model.
 */
using dalrimex.Sieve.Models;
using MediatR;
using Sieve.Models;

namespace dalrimex.Bus.Saga.Contracts;

public abstract record GetAllQuerySieve<TResponse> : IRequest<ListResponse<TResponse>>
{
    public SieveModel SieveModel { get; set; } = new();
}
