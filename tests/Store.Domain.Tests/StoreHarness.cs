/*
 * Wires the store library's view models the way a web app would, and drives them through whole
 * flows for the tests. Every page comes from a factory method that passes it to Watch, which
 * appends its navigations and notifications to lists the tests read. The chained helpers each call
 * the previous helper, then fill in and save one more page. For example, RegisteredShippingAsync
 * runs plan, account, terms and shipping in that order, and CheckoutAsync, WithCustomerAsync and
 * WithShippingAsync do the same for the cart checkout.
 */
using Bratalor.Central.Cloud.Domain.Common.Models;
using Bratalor.Central.Store.Domain.Checkouts;
using Bratalor.Central.Store.Domain.Common;
using Bratalor.Central.Store.Domain.Common.Models;
using Bratalor.Central.Store.Domain.Registrations;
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
    /// <summary>
    /// The services are built here, after the property initialisers have created BackEnd and
    /// LocalStorage, because they take those instances. The back end is passed once for each
    /// dependency a service has.
    /// </summary>
    public StoreHarness()
    {
        ShoppingCartService = new ShoppingCartService(BackEnd, BackEnd, LocalStorage);
        AddressService = new AddressService(BackEnd, BackEnd);
        PaymentGatewayHelper = new PaymentGatewayHelper(new CommonConfiguration());
    }

    /// <summary>
    /// One in-memory back end answers every query and command. Tests change its data to set up
    /// their cases.
    /// </summary>
    public StoreBackEnd BackEnd { get; } = new StoreBackEnd();
    public ShoppingCartLocalStorageRepository LocalStorage { get; } = new ShoppingCartLocalStorageRepository();
    public ShoppingCartService ShoppingCartService { get; }
    public AddressService AddressService { get; }
    public PaymentGatewayHelper PaymentGatewayHelper { get; }
    /// <summary>
    /// Holds navigation URIs in the order they were raised. Tests clear it so they count only later
    /// steps.
    /// </summary>
    public List<string> Navigations { get; } = new();
    public List<NotificationViewModel> Notifications { get; } = new();
    /// <summary>
    /// A notification with a Summary is read by that, and one without it by its Detail.
    /// </summary>
    public IEnumerable<string> Summaries => Notifications.Select(n => n.Summary ?? n.Detail);

    /// <summary>
    /// Adds both lists as event handlers on the view model and returns the same instance, so it can
    /// be used inline.
    /// </summary>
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
    /// The plan page takes five dependencies, and the one back end serves as each of them.
    /// </summary>
    public RegistrationPlanPageViewModel PlanPage() => Watch(new RegistrationPlanPageViewModel(BackEnd, BackEnd, BackEnd, BackEnd, BackEnd));
    public RegistrationAccountInformationPageViewModel AccountPage() => Watch(new RegistrationAccountInformationPageViewModel(BackEnd, BackEnd));
    public RegistrationTermsAndConditionsViewModel TermsPage() => Watch(new RegistrationTermsAndConditionsViewModel(BackEnd, BackEnd));
    public RegistrationShippingInformationPageViewModel RegistrationShippingPage() => Watch(new RegistrationShippingInformationPageViewModel(BackEnd, BackEnd, AddressService));
    public RegistrationPaymentPageViewModel RegistrationPaymentPage() => Watch(new RegistrationPaymentPageViewModel(BackEnd, BackEnd, AddressService, PaymentGatewayHelper));

    /// <summary>
    /// Two sensor pads from the product page, then the cart's checkout button.
    /// </summary>
    public async Task<string> CheckoutAsync(string userId = null)
    {
        var productPage = ProductDetailPage();
        await productPage.LoadAsync("sensor-pad", userId);
        productPage.Quantity = 2;
        productPage.AddToShoppingCart();
        // The cart component is watched too, so the navigation raised by its checkout is recorded.
        await Watch(new CheckoutCartComponentViewModel(ShoppingCartService)).CheckoutAsync();
        // The checkout id is the cart's id.
        return ShoppingCartService.ShoppingCart.Id;
    }

    public async Task<string> WithCustomerAsync(string userId = null)
    {
        var id = await CheckoutAsync(userId);
        var contactPage = ContactPage();
        await contactPage.LoadAsync(id, userId);
        contactPage.FirstName = "Ann";
        contactPage.LastName = "Lee";
        // The ??= keeps any email that LoadAsync has already filled in.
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
        // A second service over the same back end and local storage, standing in for another tab.
        // Its customer change saves the cart, so the first service's ETag no longer matches.
        var otherTab = new ShoppingCartService(BackEnd, BackEnd, LocalStorage);
        await otherTab.LoadAsync(null);
        await otherTab.ChangeCustomerAsync(new PersonNameModel { FirstName = "Other", LastName = "Tab" }, "other@mail.example", "+1 555 0199");
    }

    /// <summary>
    /// The plan step with the first of its physical products as an item, saved.
    /// </summary>
    public async Task<string> RegisteredPlanAsync(string softwareProductId = "balance", string promotionId = null, string userId = null, string library = null)
    {
        var page = PlanPage();
        await page.LoadAsync(null, softwareProductId, promotionId, null, userId, null, null, null, null, null);
        // For balance, the first physical product is hand-cradle. First() throws if a product has
        // no physical products.
        page.UpdateItemQuantity(page.PhysicalProducts.First().PhysicalProduct.Id, 1);
        // The ??= keeps a library the page has already chosen, such as Balance Promo under the
        // spring promotion.
        page.SelectedProductLibrary ??= library;
        await page.SaveRegistrationAsync();
        // The id stays null if the save was stopped by a check.
        return page.Registration.Id;
    }

    public async Task<string> RegisteredAccountAsync(string softwareProductId = "balance", string promotionId = null)
    {
        var id = await RegisteredPlanAsync(softwareProductId, promotionId);
        var page = AccountPage();
        // The time zone is the one used in the prefill test.
        await page.LoadAsync(id, null, "Europe/Berlin");
        (page.FirstName, page.LastName, page.Phone, page.Email) = ("Ann", "Lee", "+1 555 0100", "ann.lee@mail.example");
        (page.Gender, page.DateOfBirth, page.Password, page.ConfirmPassword) = (GenderEnum.Female, DateTime.UtcNow.Date.AddYears(-30), "Secret123", "Secret123");
        await page.SaveAsync();
        return id;
    }

    public async Task<string> AgreedAsync(string softwareProductId = "balance", string promotionId = null)
    {
        var id = await RegisteredAccountAsync(softwareProductId, promotionId);
        var page = TermsPage();
        await page.LoadAsync(id, null);
        await page.AgreeToTermsAsync();
        return id;
    }

    public async Task<string> RegisteredShippingAsync(string promotionId = null)
    {
        // Runs the plan, account and terms steps, then saves a delivery address with the ground
        // method.
        var id = await AgreedAsync(promotionId: promotionId);
        var page = RegistrationShippingPage();
        await page.LoadAsync(id, null);
        (page.Addressee, page.Line1, page.City, page.Subdivision, page.PostalCode, page.Phone, page.ShippingMethod) =
            ("Ann Lee", "1 Main Street", "Albany", "New York", "12207", "+1 555 0100", "ground");
        await page.SaveAsync();
        return id;
    }
}
