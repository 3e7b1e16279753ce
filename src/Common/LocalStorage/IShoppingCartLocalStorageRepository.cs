/*
 * Stores the cart id and currency code between loads; ResetAsync passes a null id.
 */
namespace Bratalor.Central.Store.Domain.Common.LocalStorage;

public interface IShoppingCartLocalStorageRepository
{
    Task SetIdAsync(string? Id);
    Task<string?> GetIdAsync();

    Task SetCurrencyAsync(string? currency);
    Task<string?> GetCurrencyAsync();
}
