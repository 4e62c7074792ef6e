/*
 * Declares the one call that fetches the purchased product list for a token.
 */
namespace Obtalix.Core.Online;

public interface IPurchaseApi
{
    Task<ApiResult<IReadOnlyList<PurchasedProduct>>> PurchasesAsync(string token, CancellationToken cancellationToken);
}
