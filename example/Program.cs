// Does a web app's part: builds the back end's replacement, the stand-ins, the services and the
// view models as its start-up would, prints what they raise, and walks the store once.
using Bratalor.Central.Store.Domain.Checkouts;
using Bratalor.Central.Store.Domain.Common;
using Bratalor.Central.Store.Domain.Store;
using Stubs;
using Stubs.WebApp;

// Drives the store's pages in order on the console. One back end object and one
// ShoppingCartService are shared by every view model, so the item added on the product page is the
// cart that checkout, contact, shipping and payment then work on. Each view model passes through
// Page first, and each step's values are assigned only after that step's LoadAsync has run.
var backEnd = new StoreBackEnd();
// The same back end object fills both client parameters, so calls through either one reach the
// same store.
var shoppingCartService = new ShoppingCartService(backEnd, backEnd, new ShoppingCartLocalStorageRepository());
var addressService = new AddressService(backEnd, backEnd);
var paymentGatewayHelper = new PaymentGatewayHelper(new CommonConfiguration());

// Subscribes console printers to both events and hands back the same instance. A notification
// prints Summary, and prints Detail only when Summary is null, because ?? falls back on null but
// not on an empty string.
T Page<T>(T viewModel) where T : BaseViewModel
{
    viewModel.NavigateEventHandler += (_, uri) => Console.WriteLine($"  -> navigate to {uri}");
    viewModel.NotificationMessageEventHandler += (_, n) => Console.WriteLine($"  !! {n.Severity}: {n.Summary ?? n.Detail}");
    return viewModel;
}

Console.WriteLine("Catalogue");
var products = Page(new ProductsPageViewModel(backEnd, backEnd, shoppingCartService));
await products.LoadAsync(null);
Console.WriteLine($"  categories: {string.Join(", ", products.Categories.Select(c => c.Id))}");
foreach (var product in products.Products)
{
    Console.WriteLine($"  {product.PhysicalProduct.Id}: {product.Component.Name}, {product.Component.Price} {shoppingCartService.ShoppingCart.Currency}");
}

Console.WriteLine("Product page: sensor-pad, two added to the cart");
var productPage = Page(new ProductDetailPageViewModel(backEnd, shoppingCartService));
await productPage.LoadAsync("sensor-pad", null);
// Quantity is set before AddToShoppingCart so that the add is made with two.
productPage.Quantity = 2;
productPage.AddToShoppingCart();
foreach (var item in shoppingCartService.ShoppingCart.Items)
{
    Console.WriteLine($"  cart: {item.Quantity} x {item.Name} = {item.Total}; subtotal {shoppingCartService.ShoppingCart.Subtotal}");
}

Console.WriteLine("Checkout");
await Page(new CheckoutCartComponentViewModel(shoppingCartService)).CheckoutAsync();
// Read after CheckoutAsync; the contact, shipping and payment steps all load with this one id.
var id = shoppingCartService.ShoppingCart.Id;

Console.WriteLine("Contact step");
var contact = Page(new CheckoutContactInformationPageViewModel(backEnd, shoppingCartService));
await contact.LoadAsync(id, null);
(contact.FirstName, contact.LastName, contact.Email, contact.Phone) = ("Ann", "Lee", "ann.lee@mail.example", "+1 555 0100");
// Runs after Email is assigned, so the check is on the new address; its answer lands in
// IsEmailAvailable.
await contact.CheckEmailAvailableAsync();
Console.WriteLine($"  {contact.Email} available: {contact.IsEmailAvailable}");
await contact.SaveAsync();

Console.WriteLine("Shipping step");
var shipping = Page(new CheckoutShippingPageViewModel(backEnd, backEnd, shoppingCartService, addressService));
await shipping.LoadAsync(id, null);
Console.WriteLine($"  country {shipping.Country}; subdivisions: {string.Join(", ", shipping.Subdivisions.Select(s => s.Name))}");
Console.WriteLine($"  methods: {string.Join("; ", shipping.ShippingMethods.Select(m => $"{m.Name} {m.Price}"))}");
(shipping.Addressee, shipping.Line1, shipping.City, shipping.Subdivision, shipping.PostalCode, shipping.Phone, shipping.ShippingMethod) =
    ("Ann Lee", "1 Main Street", "Albany", "New York", "12207", "+1 555 0100", "ground");
await shipping.SaveAsync();

Console.WriteLine("Payment step (the billing stand-in answers unpaid)");
var payment = Page(new CheckoutPaymentPageViewModel(backEnd, backEnd, shoppingCartService, addressService, paymentGatewayHelper));
await payment.LoadAsync(id, null);
// FirstName and LastName are not set on this page, so their values come from its construction or
// LoadAsync. The gateway handle is picked by the cart's currency and then turned into a name.
Console.WriteLine($"  paying as {payment.FirstName} {payment.LastName} through {paymentGatewayHelper.GetGatewayName(payment.DefaultGatewayHandle(shoppingCartService.ShoppingCart.Currency))}");
await payment.CopyShippingAddressAsync("true");
Console.WriteLine($"  billing address: {payment.Line1}, {payment.City}, {payment.SubdivisionId} {payment.PostalCode}, {payment.CountryId}");
payment.ChargifyToken = "card-token";
await payment.ProcessPaymentAsync();
