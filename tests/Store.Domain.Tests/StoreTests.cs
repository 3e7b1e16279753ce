/*
 * Drives the store's view models and shopping cart service against a fresh StoreHarness in every
 * test, then checks prices, cart lines, totals, saved carts, local storage and navigation. The
 * harness's BackEnd answers both product and cart queries, and its LocalStorage and
 * ShoppingCartService are handed to the view models under test. Tests that need an existing cart
 * either load the service first or run the harness checkout. Expected totals follow from per-unit
 * prices worked out in the assertions below.
 */
using Bratalor.Central.Cloud.Domain.PhysicalProduct.Queries;
using Bratalor.Central.Cloud.Domain.ShoppingCart.Queries;
using Bratalor.Central.Store.Domain.Checkouts;
using Bratalor.Central.Store.Domain.Common.Models;
using Bratalor.Central.Store.Domain.Store;
using Stubs.WebApp;
using SyroRix.CloudCore.Domain.Exceptions;
using Xunit;

namespace Store.Domain.Tests;

public class CatalogueTests
{
    [Fact]
    public async Task Lists_the_products_in_the_carts_currency_and_filters_by_category()
    {
        var store = new StoreHarness();
        // The currency goes into local storage before the page loads, so the listed prices come
        // back in EUR, where the sensor pad costs 18.
        await store.LocalStorage.SetCurrencyAsync("EUR");
        // BackEnd is passed twice because one harness object fills both query-handler roles the
        // view model needs.
        var page = new ProductsPageViewModel(store.BackEnd, store.BackEnd, store.ShoppingCartService);

        await page.LoadAsync(null);

        // The sequence is compared in order, so a change in the catalogue's ordering fails here.
        Assert.Equal(new[] { "hand-cradle", "sensor-pad", "carry-case" }, page.Products.Select(p => p.PhysicalProduct.Id));
        Assert.Equal(18m, page.Products.Single(p => p.PhysicalProduct.Id == "sensor-pad").Component.Price);
        Assert.Equal(new[] { "devices", "accessories" }, page.Categories.Select(c => c.Id));

        page.FilterProducts("accessories");
        Assert.Equal(new[] { "sensor-pad", "carry-case" }, page.FilteredProducts.Select(p => p.PhysicalProduct.Id));

        // A null category clears the filter and brings back all three products.
        page.FilterProducts(null);
        Assert.Equal(3, page.FilteredProducts.Count());
    }
}

public class ProductDetailPageTests
{
    [Fact]
    public async Task Adding_the_same_product_twice_adds_up()
    {
        var store = new StoreHarness();
        var page = store.ProductDetailPage();

        // The product is looked up by id, and the second argument is left null.
        await page.LoadAsync("sensor-pad", null);
        Assert.Equal("Sensor Pad", page.Product.Component.Name);
        // The two adds merge into one cart line of 2 + 1 = 3, and 3 × 19.5 = 58.5 gives a unit
        // price of 19.5 in the cart's starting currency.
        page.Quantity = 2;
        page.AddToShoppingCart();
        page.Quantity = 1;
        page.AddToShoppingCart();

        var item = Assert.Single(store.ShoppingCartService.ShoppingCart.Items);
        Assert.Equal(3, item.Quantity);
        Assert.Equal(58.5m, store.ShoppingCartService.ShoppingCart.Subtotal);
    }

    [Fact]
    public async Task The_product_is_reloaded_when_the_carts_currency_changes()
    {
        var store = new StoreHarness();
        var page = store.ProductDetailPage();
        await page.LoadAsync("sensor-pad", null);
        // Setting a different currency on the page first proves that the EUR asserted later came
        // from the cart's change and not from the load.
        page.Currency = "USD";

        await store.ShoppingCartService.ChangeCurrencyAsync("EUR");

        Assert.Equal("EUR", page.Currency);
        Assert.Equal(18m, page.Product.Component.Price);
    }
}

public class ShoppingCartServiceTests
{
    /// <summary>
    /// Loads the service with no cart id, so tests start from an empty, unsaved cart.
    /// </summary>
    private static async Task<StoreHarness> LoadedStoreAsync()
    {
        var store = new StoreHarness();
        await store.ShoppingCartService.LoadAsync(null);
        return store;
    }

    private static async Task AddAsync(StoreHarness store, string productId, int quantity)
    {
        // Products are fetched in the cart's current currency, so the added item's price matches
        // the cart.
        var products = await store.BackEnd.HandleAsync(new PhysicalProductGetAllWithDetailsFromCacheQuery { Currency = store.ShoppingCartService.ShoppingCart.Currency });
        store.ShoppingCartService.AddItem(products.Single(p => p.PhysicalProduct.Id == productId), quantity);
    }

    [Fact]
    public async Task Adds_and_removes_items_and_keeps_the_totals()
    {
        var store = await LoadedStoreAsync();
        var service = store.ShoppingCartService;

        await AddAsync(store, "sensor-pad", 2);
        await AddAsync(store, "carry-case", 1);
        // 2 × 19.5 for the pads plus 12 for the case gives 51.
        Assert.Equal(51m, service.ShoppingCart.Subtotal);

        service.RemoveItem("sensor-pad");
        Assert.Equal(12m, service.ShoppingCart.Subtotal);
        // Removing a product that is no longer in the cart throws instead of doing nothing.
        Assert.Throws<ObjectNotFoundException>(() => service.RemoveItem("sensor-pad"));
        service.RemoveItem("carry-case");
        Assert.Equal(0m, service.ShoppingCart.Subtotal);
        // A zero quantity is rejected, and the service must not be left busy afterwards.
        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => AddAsync(store, "carry-case", 0));
        Assert.False(service.IsBusy);
    }

    [Fact]
    public async Task Saving_creates_the_cart_and_stores_its_id_then_changes_its_items()
    {
        var store = await LoadedStoreAsync();
        await AddAsync(store, "sensor-pad", 1);

        // The first save creates the cart on the back end, and its new id is written to local
        // storage.
        await store.ShoppingCartService.SaveItemsAsync();
        var id = store.ShoppingCartService.ShoppingCart.Id;
        Assert.NotNull(id);
        Assert.Equal(id, await store.LocalStorage.GetIdAsync());

        // The second add merges into the existing line, and the save updates the same cart: 2 ×
        // 19.5 = 39.
        await AddAsync(store, "sensor-pad", 1);
        await store.ShoppingCartService.SaveItemsAsync();
        var saved = await store.BackEnd.HandleAsync(new ShoppingCartGetByIdQuery { Id = id });
        Assert.Equal(2, saved.Items.Single().Quantity);
        Assert.Equal(39m, saved.Subtotal);
    }

    [Fact]
    public async Task Changing_currency_refuses_an_unknown_one_and_reprices_a_saved_cart()
    {
        var store = await LoadedStoreAsync();
        await AddAsync(store, "sensor-pad", 2);
        await store.ShoppingCartService.SaveItemsAsync();

        // An unknown currency throws, and the saved cart is then repriced in EUR to 2 × 18 = 36,
        // with the choice stored locally.
        await Assert.ThrowsAsync<InvalidOperationException>(() => store.ShoppingCartService.ChangeCurrencyAsync("GBP"));
        await store.ShoppingCartService.ChangeCurrencyAsync("EUR");

        Assert.Equal(36m, store.ShoppingCartService.ShoppingCart.Subtotal);
        Assert.Equal("EUR", await store.LocalStorage.GetCurrencyAsync());
    }

    [Fact]
    public async Task Loading_another_cart_id_switches_to_that_cart()
    {
        var store = new StoreHarness();
        // The harness checkout leaves a saved cart, and a second storage repository acts as
        // another browser with its own stored id.
        var otherId = await store.CheckoutAsync();
        var otherBrowser = new ShoppingCartLocalStorageRepository();
        var service = new ShoppingCartService(store.BackEnd, store.BackEnd, otherBrowser);
        await service.LoadAsync(null);

        // Loading by id replaces the current cart and writes that id into this browser's storage.
        await service.LoadAsync(otherId, null);

        Assert.Equal(otherId, service.ShoppingCart.Id);
        Assert.Equal(otherId, await otherBrowser.GetIdAsync());
    }

    [Fact]
    public async Task The_currency_selector_re_raises_cart_changes_until_disposed()
    {
        var store = await LoadedStoreAsync();
        var selector = new CurrencySelectorComponentViewModel(store.ShoppingCartService);
        var changes = 0;
        selector.DataChangedEventHandler += (_, _) => changes++;

        await store.ShoppingCartService.ChangeCurrencyAsync("EUR");
        Assert.True(changes > 0);

        // After Dispose the selector stops forwarding cart changes, so the count stays the same.
        selector.Dispose();
        var before = changes;
        await store.ShoppingCartService.ChangeCurrencyAsync("USD");
        Assert.Equal(before, changes);
    }

    [Fact]
    public async Task Checkout_saves_the_cart_and_goes_to_the_contact_step()
    {
        var store = new StoreHarness();

        var id = await store.CheckoutAsync();

        // A successful checkout navigates exactly once, to the contact step of the saved cart.
        Assert.Equal($"/checkouts/{id}/contactinfo", store.Navigations.Single());
        Assert.NotNull(await store.BackEnd.HandleAsync(new ShoppingCartGetByIdQuery { Id = id }));
    }

    [Fact]
    public async Task Checkout_with_a_stale_cart_shows_the_out_of_date_message()
    {
        var store = new StoreHarness();
        await store.CheckoutAsync();
        // Changing the saved cart elsewhere makes the local copy stale before the next add and
        // checkout.
        await store.ChangeCartInAnotherTabAsync();
        await AddAsync(store, "carry-case", 1);

        await store.Watch(new CheckoutCartComponentViewModel(store.ShoppingCartService)).CheckoutAsync();

        // The stale checkout adds no navigation of its own, and its single summary message reports
        // the cart as out of date.
        Assert.Single(store.Navigations);
        Assert.Contains("appears to be out of date", store.Summaries.Single());
    }
}
