using dalrimex.CQRS.Models;

namespace dalrimex.Bus.Saga.Contracts;

/// <summary>
/// Health/readiness probe request.
/// </summary>
public abstract record IsUpCommand
{
}
