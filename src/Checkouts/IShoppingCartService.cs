/*
 * Defines the cart state the store UI binds to and the operations on it. These are loading by user
 * id and optional cart id, local item edits with totals, saving items, and server-side changes to
 * currency, customer and shipping. IsBusy marks an operation in progress, and DataChanged tells
 * subscribers that state changed.
 */
using Bratalor.Central.Cloud.Domain.PhysicalProduct.Models;
using Bratalor.Central.Cloud.Domain.ShoppingCart.Models; 
using Bratalor.Central.Cloud.Domain.Common.Models;
using Bratalor.Central.Cloud.Domain.Currency.Models;
using Bratalor.Address.Domain.Common.Models;

namespace Bratalor.Central.Store.Domain.Checkouts;

public interface IShoppingCartService
{
    ShoppingCartModel ShoppingCart { get; set; }
    IEnumerable<CurrencyModel>? Currencies { get; set; }

    bool IsBusy { get; set; }

    event Action? DataChanged;

    Task ChangeCurrencyAsync(string? currency);
    void AddItem(PhysicalProductWithDetailsModel product, int quantity);
    void RemoveItem(string productId);
    void UpdateItemTotals();
    Task SaveItemsAsync();

    Task LoadAsync(string? userId);
    /// <summary>
    /// The cart id, when given, selects which cart the load fetches in place of the one already
    /// remembered.
    /// </summary>
    Task LoadAsync(string? shoppingCartId, string? userId);
    Task LoadShoppingCartAsync();
    Task ChangeCustomerAsync(PersonNameModel name, string email, string phone);
    Task ChangeShippingAsync(string? addressee, StreetAddressModel address, string phone, string shippingMethodId);
    Task ResetAsync();
}
