using MediatR;

namespace dalrimex.CQRS.Base.Query;

/// <summary>
/// A MediatR query answered with a <typeparamref name="TResult"/>.
/// </summary>
public abstract record QueryBase<TResult> : IRequest<TResult>;
