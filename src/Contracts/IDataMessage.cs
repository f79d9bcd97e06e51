/*
 * Contract for a message that carries a list of typed items.
 */
namespace dalrimex.Bus.Contracts;

public interface IDataMessage<T>
{
    IList<T> Data { get; set; }
}
