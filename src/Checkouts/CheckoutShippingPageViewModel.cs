/*
 * Drives the checkout shipping step. LoadAsync loads the cart through the shopping cart service
 * and redirects away, via NavigationException, if the cart is confirmed, empty or has no customer.
 * It then fetches countries, prefills the address from any saved shipping data, and loads
 * subdivisions and shipping methods for the chosen country. Both lookups resolve the country id by
 * matching the Country name against Countries, so Countries must be loaded before either runs.
 * SaveAsync checks the phone, postal code and any required subdivision, writes the shipping
 * details through the service and moves on to the payment page.
 */
namespace Bratalor.Central.Store.Domain.Checkouts;

using Bratalor.Address.Domain.Common.Models;
using Bratalor.Address.Domain.Country.Models;
using Bratalor.Address.Domain.Subdivision.Models;
using Bratalor.Central.Cloud.Domain.Common.Models;
using Bratalor.Central.Cloud.Domain.ShippingMethod.Models;
using Bratalor.Central.Cloud.Domain.ShippingMethod.Queries;
using Bratalor.Central.Store.Domain.Common;
using Bratalor.Central.Store.Domain.Common.Exceptions;
using Bratalor.Central.Store.Domain.Common.Extensions;
using Bratalor.Central.Store.Domain.Common.Validators;
using Bratalor.Central.WebClient.Domain.ShippingMethod;
using Bratalor.Central.WebClient.Domain.ShoppingCart;
using SyroRix.CloudCore.Domain;
using SyroRix.CloudCore.Domain.Exceptions;

public class CheckoutShippingPageViewModel : BaseViewModel, IDisposable
{
    /// <summary>
    /// Supplies the country list and the subdivisions of a given country id.
    /// </summary>
    private readonly IAddressService addressQueryHandler;
    private readonly IShippingMethodWebClient shippingMethodWebClient;

    public CheckoutShippingPageViewModel(
        IShoppingCartWebClient shoppingCartWebClient,
        IShippingMethodWebClient shippingMethodWebClient,
        IShoppingCartService shoppingCartService,
        IAddressService addressQueryHandler)
    {
        this.shippingMethodWebClient = shippingMethodWebClient;
        this.addressQueryHandler = addressQueryHandler;

        this.ShoppingCartService = shoppingCartService;
        // The handler is detached in Dispose, so the view model must be disposed to stop receiving
        // the service's DataChanged events.
        this.ShoppingCartService.DataChanged += this.DataChanged;

        this.Countries = new List<CountryModel>();
        this.Subdivisions = new List<SubdivisionModel>();

        this.ShippingMethods = new List<ShippingMethodSummaryViewModel>();

        // Starts true so the page shows a loading state until the finally block in LoadAsync
        // clears it.
        this.IsLoading = true;
        this.IsSubdivisionsLoading = false;

        this.IsSubdivisionRequired = false;
        this.IsPostalCodeRequired = false;
    }

    public string ShoppingCartId { get; set; }

    [FieldRequired]
    public string Addressee { get; set; }

    [FieldRequired]
    public string Line1 { get; set; }

    public string Line2 { get; set; }

    [FieldRequired]
    public string City { get; set; }

    [FieldRequired]
    public string Country { get; set; }

    public string Subdivision { get; set; }

    public string PostalCode { get; set; }

    public string Phone { get; set; }

    /// <summary>
    /// Set from outside this class; SaveAsync only reads it and refuses to save while it is false.
    /// </summary>
    public bool IsValidPhoneNumber { get; set; } = true;

    /// <summary>
    /// Output of SaveAsync: it stays true until a save attempt finds the phone empty or invalid.
    /// </summary>
    public bool IsValidAndNonEmptyPhoneNumber { get; set; } = true;

    public bool IsSubdivisionsLoading { get; private set; }

    public bool IsSubdivisionRequired { get; set; }

    public bool IsPostalCodeRequired { get; set; }

    [FieldRequired]
    public string ShippingMethod { get; set; }

    public IShoppingCartService ShoppingCartService { get; }

    public IEnumerable<CountryModel> Countries { get; private set; }

    public IEnumerable<SubdivisionModel> Subdivisions { get; private set; }

    public IEnumerable<ShippingMethodSummaryViewModel> ShippingMethods { get; private set; }

    public async Task LoadAsync(string id, string userId)
    {
        RequiredStringValidator.Validate(id, "id");

        this.IsLoading = true;
        
        try
        {
            this.ShoppingCartId = id;
            
            await this.ShoppingCartService.LoadAsync(id, userId);

            // Runs after the cart is loaded; the NavigationException it may throw is caught below,
            // so the remaining load steps are skipped.
            this.PreValidateShoppingCartState();

            // Must precede the prefill, because every country id lookup searches this list by
            // name.
            this.Countries = await this.addressQueryHandler.GetAllCountriesAsync();
            
            await this.PrefillShippingAddressAsync();

            await this.LoadShippingMethodsAsync();
            
            // Restores the cart's saved method id, since loading data for the prefilled country
            // reset ShippingMethod to null.
            this.ShippingMethod = this.ShoppingCartService.ShoppingCart.Shipping?.Method?.Id;
        }
        catch (NavigationException exception)
        {
            // Only NavigationException is handled here; any other exception propagates, but the
            // finally block still clears IsLoading.
            this.Navigate(exception.Uri);
        }
        finally
        {
            this.IsLoading = false;
        }
    }

    private void PreValidateShoppingCartState()
    {
        // Checks run in order, so the first match wins: a confirmed cart with no items goes to the
        // success page, not to /products.
        if (this.ShoppingCartService.ShoppingCart.ProcessInfo?.Status == ProcessStatusEnum.Confirmed)
        {
            throw new NavigationException($"/checkouts/{this.ShoppingCartService.ShoppingCart.Id}/success");
        }

        // A null Items collection counts as empty, because null is not equal to true.
        if (this.ShoppingCartService.ShoppingCart.Items?.Any() != true)
        {
            throw new NavigationException("/products");
        }

        if (this.ShoppingCartService.ShoppingCart.Customer == null)
        {
            throw new NavigationException($"/checkouts/{this.ShoppingCartService.ShoppingCart.Id}/contactinfo");
        }
    }

    private async Task PrefillShippingAddressAsync()
    {
        // Addressee, phone and method are copied even when the saved shipping has no address.
        if (this.ShoppingCartService.ShoppingCart.Shipping != null)
        {
            this.Addressee = this.ShoppingCartService.ShoppingCart.Shipping.Addressee;
            this.Phone = this.ShoppingCartService.ShoppingCart.Shipping.Phone;
            this.ShippingMethod = this.ShoppingCartService.ShoppingCart.Shipping.Method?.Id;
        }

        if (this.ShoppingCartService.ShoppingCart.Shipping?.Address != null)
        {
            this.Line1 = this.ShoppingCartService.ShoppingCart.Shipping.Address.Line1;
            this.Line2 = this.ShoppingCartService.ShoppingCart.Shipping.Address.Line2;
            this.City = this.ShoppingCartService.ShoppingCart.Shipping.Address.City;
            this.Country = this.ShoppingCartService.ShoppingCart.Shipping.Address.Country;
            this.PostalCode = this.ShoppingCartService.ShoppingCart.Shipping.Address.PostalCode;
            
            // This call sets Country again and clears Subdivision and ShippingMethod, which is why
            // the saved subdivision is assigned only afterwards.
            await this.LoadSubdivisionsAndShippingMethodsForCountryAsync(this.Country);
            
            // A null saved subdivision becomes "", the same value the reset uses.
            this.Subdivision = string.IsNullOrEmpty(this.ShoppingCartService.ShoppingCart.Shipping.Address.Subdivision) ? "" : this.ShoppingCartService.ShoppingCart.Shipping.Address.Subdivision;
        }
        else
        {
            // With no saved address, the country defaults to this exact name, which is then
            // searched for in Countries.
            await this.LoadSubdivisionsAndShippingMethodsForCountryAsync("United States");
        }
    }

    public async Task LoadSubdivisionsAndShippingMethodsForCountryAsync(string countryName)
    {
        this.Country = countryName;
        // A region or shipping method from the previous country would be invalid for the new one,
        // so both selections are cleared.
        this.Subdivision = "";
        this.ShippingMethod = null;

        // An empty name clears both lists and skips the lookups, which would otherwise search
        // Countries for an empty name.
        if (string.IsNullOrEmpty(countryName))
        {
            this.Subdivisions = new List<SubdivisionModel>();
            this.ShippingMethods = new List<ShippingMethodSummaryViewModel>();
            return;
        }

        // Subdivisions load first, then methods; both resolve the country id from the Country
        // value set above.
        await this.LoadSubdivisionsAsync();
        await this.LoadShippingMethodsAsync();
    }

    public async Task LoadSubdivisionsAsync()
    {
        this.IsSubdivisionsLoading = true;

        // Empties the list before the await, so the previous country's subdivisions are not shown
        // while the new ones load.
        this.Subdivisions = new List<SubdivisionModel>();
        this.Subdivisions = await this.addressQueryHandler.GetAllSubdivisionsForCountryAsync(this.GetCountryId());
        this.IsSubdivisionsLoading = false;
    }

    private async Task LoadShippingMethodsAsync()
    {
        // The query is built from the selected country's id and the cart's currency.
        var shippingMethods = await this.shippingMethodWebClient.HandleAsync(
            new ShippingMethodGetAllSummariesFromCacheQuery
            {
                Query = new ShippingMethodGetAllQuery
                {
                    Country = this.GetCountryId(),
                    Currency = this.ShoppingCartService.ShoppingCart.Currency,
                    ShoppingCart = true
                }
            });

        // A null result is treated as no available methods.
        if (shippingMethods == null)
        {
            this.ShippingMethods = new List<ShippingMethodSummaryViewModel>();
            return;
        }

        // No ToList is applied, so the projection runs again each time ShippingMethods is
        // enumerated.
        this.ShippingMethods = shippingMethods.Select(
            shippingMethod =>
            {
                return new ShippingMethodSummaryViewModel
                {
                    Id = shippingMethod.Id,
                    Name = shippingMethod.FormatShippingMethodName(),
                    Price = shippingMethod.Price
                };
            });
    }

    private string GetCountryId()
    {
        // Uses the first country whose name matches Country exactly.
        return this.Countries.FirstOrDefault(c => c.Name == this.Country).Id;
    }

    public async Task SaveAsync()
    {
        // Stops before any other check, so an empty or invalid phone is reported even when other
        // fields are also incomplete.
        if (string.IsNullOrEmpty(this.Phone) || this.IsValidPhoneNumber == false)
        {
            this.IsValidAndNonEmptyPhoneNumber = false;
            return;
        }

        this.IsValidAndNonEmptyPhoneNumber = true;

        var selectedCountry = this.Countries.FirstOrDefault(c => c.Name == this.Country);
        
        // Whether a subdivision is required comes from the selected country's record, while a
        // postal code is always required.
        this.IsSubdivisionRequired = selectedCountry.SubdivisionRequired;
        this.IsPostalCodeRequired = true; // All countries would require a postal code.
        
        //Check for appropriate postal code
        if ((this.IsPostalCodeRequired && string.IsNullOrWhiteSpace(this.PostalCode)) || (this.IsSubdivisionRequired && string.IsNullOrWhiteSpace(this.Subdivision)))
        {
            // Returns without saving or messaging. For example, a country with SubdivisionRequired
            // true, PostalCode "12345" and Subdivision "" stops here, leaving the flags above for
            // the page to show.
            return;
        }

        try
        {
            var address = new StreetAddressModel
            {
                Line1 = this.Line1,
                Line2 = this.Line2,
                City = this.City,
                Country = this.Country,
                Subdivision = this.Subdivision,
                PostalCode = this.PostalCode
            };
            
            // ShippingMethod may be null if the country was changed after loading, because a
            // country change clears the selection.
            await this.ShoppingCartService.ChangeShippingAsync(this.Addressee, address, this.Phone, this.ShippingMethod);
            
            // Reached only after a successful save; the cart's currency is passed in the query
            // string.
            this.Navigate($"/checkouts/{this.ShoppingCartId}/payment?cur={this.ShoppingCartService.ShoppingCart.Currency}");
        }
        catch (OptimisticConcurrencyException exception)
        {
            // On a concurrency conflict the page stays put and shows the message instead of
            // navigating.
            this.ShowOptimisticConcurrencyMessage(exception);
        }
    }

    public void Dispose()
    {
        // Matches the subscription made in the constructor.
        this.ShoppingCartService.DataChanged -= this.DataChanged;
    }
}
