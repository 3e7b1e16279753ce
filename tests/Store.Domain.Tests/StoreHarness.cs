using Bratalor.Central.Cloud.Domain.Common.Models;
using Bratalor.Central.Store.Domain.Checkouts;
using Bratalor.Central.Store.Domain.Common;
using Bratalor.Central.Store.Domain.Common.Models;
using Bratalor.Central.Store.Domain.Store;
using Stubs;
using Stubs.WebApp;

namespace Store.Domain.Tests;

/// <summary>
/// Joins the library as a web app does: one back end, one browser storage and one cart service
/// shared by every view model; records what the view models raise.
/// </summary>
internal class StoreHarness
{
    public StoreHarness()
    {
        ShoppingCartService = new ShoppingCartService(BackEnd, BackEnd, LocalStorage);
        AddressService = new AddressService(BackEnd, BackEnd);
        PaymentGatewayHelper = new PaymentGatewayHelper(new CommonConfiguration());
    }

    public StoreBackEnd BackEnd { get; } = new StoreBackEnd();
    public ShoppingCartLocalStorageRepository LocalStorage { get; } = new ShoppingCartLocalStorageRepository();
    public ShoppingCartService ShoppingCartService { get; }
    public AddressService AddressService { get; }
    public PaymentGatewayHelper PaymentGatewayHelper { get; }
    public List<string> Navigations { get; } = new();
    public List<NotificationViewModel> Notifications { get; } = new();
    public IEnumerable<string> Summaries => Notifications.Select(n => n.Summary ?? n.Detail);

    public T Watch<T>(T viewModel) where T : BaseViewModel
    {
        viewModel.NavigateEventHandler += (_, uri) => Navigations.Add(uri);
        viewModel.NotificationMessageEventHandler += (_, notification) => Notifications.Add(notification);
        return viewModel;
    }

    public ProductDetailPageViewModel ProductDetailPage() => Watch(new ProductDetailPageViewModel(BackEnd, ShoppingCartService));
    public CheckoutContactInformationPageViewModel ContactPage() => Watch(new CheckoutContactInformationPageViewModel(BackEnd, ShoppingCartService));
    public CheckoutShippingPageViewModel ShippingPage() => Watch(new CheckoutShippingPageViewModel(BackEnd, BackEnd, ShoppingCartService, AddressService));
    public CheckoutPaymentPageViewModel PaymentPage() => Watch(new CheckoutPaymentPageViewModel(BackEnd, BackEnd, ShoppingCartService, AddressService, PaymentGatewayHelper));

    /// <summary>
    /// Two sensor pads from the product page, then the cart's checkout button.
    /// </summary>
    public async Task<string> CheckoutAsync(string userId = null)
    {
        var productPage = ProductDetailPage();
        await productPage.LoadAsync("sensor-pad", userId);
        productPage.Quantity = 2;
        productPage.AddToShoppingCart();
        await Watch(new CheckoutCartComponentViewModel(ShoppingCartService)).CheckoutAsync();
        return ShoppingCartService.ShoppingCart.Id;
    }

    public async Task<string> WithCustomerAsync(string userId = null)
    {
        var id = await CheckoutAsync(userId);
        var contactPage = ContactPage();
        await contactPage.LoadAsync(id, userId);
        contactPage.FirstName = "Ann";
        contactPage.LastName = "Lee";
        contactPage.Email ??= "ann.lee@mail.example";
        contactPage.Phone = "+1 555 0100";
        await contactPage.SaveAsync();
        return id;
    }

    public async Task<string> WithShippingAsync(string userId = null)
    {
        var id = await WithCustomerAsync(userId);
        var shippingPage = ShippingPage();
        await shippingPage.LoadAsync(id, userId);
        shippingPage.Addressee = "Ann Lee";
        shippingPage.Line1 = "1 Main Street";
        shippingPage.City = "Albany";
        shippingPage.Subdivision = "New York";
        shippingPage.PostalCode = "12207";
        shippingPage.Phone = "+1 555 0100";
        shippingPage.ShippingMethod = "ground";
        await shippingPage.SaveAsync();
        return id;
    }

    /// <summary>
    /// Another tab changes the saved cart, so the ETag this one holds goes stale.
    /// </summary>
    public async Task ChangeCartInAnotherTabAsync()
    {
        var otherTab = new ShoppingCartService(BackEnd, BackEnd, LocalStorage);
        await otherTab.LoadAsync(null);
        await otherTab.ChangeCustomerAsync(new PersonNameModel { FirstName = "Other", LastName = "Tab" }, "other@mail.example", "+1 555 0199");
    }
}
