// Stand-in for the Sieve package (not served here): what a list query asks for.
namespace Sieve.Models;

public class SieveModel
{
    /// <summary>Comma-separated filters such as <c>Name==value</c>.</summary>
    public string? Filters { get; set; }

    /// <summary>Comma-separated property names; a leading <c>-</c> sorts descending.</summary>
    public string? Sorts { get; set; }

    /// <summary>1-based page number.</summary>
    public int? Page { get; set; }

    public int? PageSize { get; set; }
}
