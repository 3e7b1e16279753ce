// Stands in for the browser storage that the web app hands in as
// IShoppingCartLocalStorageRepository: the cart id and currency kept in memory.
using Bratalor.Central.Store.Domain.Common.LocalStorage;

namespace Stubs.WebApp;

public class ShoppingCartLocalStorageRepository : IShoppingCartLocalStorageRepository
{
    private string id;
    private string currency;

    public Task SetIdAsync(string Id)
    {
        id = Id;
        return Task.CompletedTask;
    }

    public Task<string> GetIdAsync() => Task.FromResult(id);

    public Task SetCurrencyAsync(string currency)
    {
        this.currency = currency;
        return Task.CompletedTask;
    }

    public Task<string> GetCurrencyAsync() => Task.FromResult(currency);
}
