namespace dalrimex.Sieve.Models;

/// <summary>
/// One page of a list query, with the number of items that the whole query matches.
/// </summary>
public class ListResponse<T>
{
    public IList<T> Data { get; set; } = [];
    public Pagination Pagination { get; set; } = new();
}

public class Pagination
{
    public int TotalCount { get; set; }
}
