/*
 * Contract for a type with an identifier of type T.
 */
namespace dalrimex.Bus.Contracts;

public interface IIdentifiable<T>
{
    T Id { get; set; }
}
