namespace dalrimex.Bus.Saga.Contracts;

/// <summary>
/// Health/readiness probe request.
/// </summary>
public abstract record IsUpCommand
{
}
