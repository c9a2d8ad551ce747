/*
 * Declares getting an API key string asynchronously.
 */
namespace Oblatix.CyveTor.Server.ProductivityAndCategories.AutomaticCategoryAssignment.WebCat.ApiKeyProvider;

public interface IWebCatApiKeyProvider
{
    Task<string> GetAsync();
}
