namespace Oblatix.CyveTor.Shared.ProductivityAndCategories;

/// <summary>
/// How productive the time spent in an activity group counts: left out of productivity, productive or unproductive.
/// </summary>
public enum ProductivityType
{
    Ignore,
    Productive,
    Unproductive
}
