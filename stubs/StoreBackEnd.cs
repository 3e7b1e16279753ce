// Stands in for the store's back end, which can't be had: one class that answers every web client
// of Bratalor.Central.WebClient.Domain from data it keeps in memory. It keeps its own copies and
// hands back copies, as a server across a network would. The catalogue is seeded in
// StoreBackEnd.Catalogue.cs and kept in public collections, so a test or the example can add to it.
using System.Text.Json;
using Bratalor.Address.Domain.Country.Models;
using Bratalor.Address.Domain.Country.Queries;
using Bratalor.Address.Domain.Subdivision.Models;
using Bratalor.Address.Domain.Subdivision.Queries;
using Bratalor.Central.Cloud.Domain.Common.Models;
using Bratalor.Central.Cloud.Domain.Currency.Models;
using Bratalor.Central.Cloud.Domain.Currency.Queries;
using Bratalor.Central.Cloud.Domain.PaymentProfile.Models;
using Bratalor.Central.Cloud.Domain.PaymentProfile.Queries;
using Bratalor.Central.Cloud.Domain.PhysicalProduct.Models;
using Bratalor.Central.Cloud.Domain.PhysicalProduct.Queries;
using Bratalor.Central.Cloud.Domain.PhysicalProductCategories.Models;
using Bratalor.Central.Cloud.Domain.PhysicalProductCategories.Queries;
using Bratalor.Central.Cloud.Domain.ShippingMethod.Models;
using Bratalor.Central.Cloud.Domain.ShippingMethod.Queries;
using Bratalor.Central.WebClient.Domain.Country;
using Bratalor.Central.WebClient.Domain.Currency;
using Bratalor.Central.WebClient.Domain.PaymentProfile;
using Bratalor.Central.WebClient.Domain.PhysicalProduct;
using Bratalor.Central.WebClient.Domain.PhysicalProductCategories;
using Bratalor.Central.WebClient.Domain.ShippingMethod;
using Bratalor.Central.WebClient.Domain.Subdivision;
using SyroRix.CloudCore.Domain.Exceptions;

namespace Stubs;

public partial class StoreBackEnd :
    ICountryWebClient,
    ISubdivisionWebClient,
    ICurrencyWebClient,
    IShippingMethodWebClient,
    IPhysicalProductWebClient,
    IPhysicalProductCategoriesWebClient,
    IPaymentProfileWebClient
{
    /// <summary>
    /// Every charge goes through it; it answers unpaid until a test's own call sets another answer.
    /// </summary>
    public PaymentGateway PaymentGateway { get; } = new PaymentGateway();

    public Task<IEnumerable<CountryModel>> HandleAsync(CountryGetAllQuery query) => Answer<IEnumerable<CountryModel>>(Countries);

    public Task<IEnumerable<SubdivisionModel>> HandleAsync(SubdivisionGetAllQuery query) =>
        Answer<IEnumerable<SubdivisionModel>>(Subdivisions.GetValueOrDefault(query.CountryId ?? "") ?? new List<SubdivisionModel>());

    public Task<IEnumerable<CurrencyModel>> HandleAsync(CurrencyGetAllFromCacheQuery query) => Answer<IEnumerable<CurrencyModel>>(Currencies);

    public Task<PhysicalProductCategoriesResultModel> HandleAsync(PhysicalProductCategoriesGetFromCacheQuery query) =>
        Answer(new PhysicalProductCategoriesResultModel { Categories = Categories });

    public Task<PagedResultModel<PaymentProfileModel>> HandleAsync(PaymentProfileGetAllQuery query) =>
        Answer(new PagedResultModel<PaymentProfileModel> { Items = PaymentProfiles.GetValueOrDefault(query.CustomerId ?? "") ?? new List<PaymentProfileModel>() });

    public Task<IEnumerable<ShippingMethodSummaryModel>> HandleAsync(ShippingMethodGetAllSummariesFromCacheQuery query)
    {
        var filter = query.Query;
        var methods = ShippingMethods
            .Where(m => m.CountryIds.Contains(filter.Country) && m.Prices.ContainsKey(filter.Currency ?? ""))
            .Where(m => (!filter.ShoppingCart || m.ForShoppingCart) && (!filter.Registration || m.ForRegistration))
            .Where(m => !m.PickUp || filter.IncludePickUp)
            .Select(m => m.ToSummary(filter.Currency));
        return Answer(methods);
    }

    public Task<IEnumerable<PhysicalProductWithDetailsModel>> HandleAsync(PhysicalProductGetAllWithDetailsFromCacheQuery query)
    {
        var products = PhysicalProducts
            .Where(p => p.Archived == query.Archived && p.InternalOnly == query.InternalOnly)
            .Where(p => query.SoftwareProductId == null || p.SoftwareProductIds.Contains(query.SoftwareProductId))
            .Select(p => new PhysicalProductWithDetailsModel { PhysicalProduct = p.ToModel(), Component = p.ToComponent(query.Currency) });
        return Answer(products);
    }

    public Task<PhysicalProductWithExpandedDetailsModel> HandleAsync(PhysicalProductGetByIdWithExpandedDetailsFromCacheQuery query)
    {
        var product = PhysicalProducts.SingleOrDefault(p => p.Id == query.Id);
        return Answer(product == null ? null : new PhysicalProductWithExpandedDetailsModel { PhysicalProduct = product.ToModel(), Component = product.ToComponent(query.Currency) });
    }

    private static T Copy<T>(T value) => JsonSerializer.Deserialize<T>(JsonSerializer.Serialize(value));

    private static Task<T> Answer<T>(T value) => Task.FromResult(Copy(value));

    private static string NewTag() => Guid.NewGuid().ToString("N");

    /// <summary>
    /// A copy of the stored object that the identifier names, once its ETag matches.
    /// </summary>
    private static T FindForChange<T>(Dictionary<string, T> store, string id, string eTag, Func<T, string> storedETag, string kind)
    {
        if (id == null || !store.TryGetValue(id, out var stored))
        {
            throw new ObjectNotFoundException($"{kind} {id} not found.");
        }

        if (storedETag(stored) != eTag)
        {
            throw new OptimisticConcurrencyException($"{kind} {id} has changed since it was read.");
        }

        return Copy(stored);
    }

    private string RequireCurrency(string currency) =>
        Currencies.Any(c => c.Id == currency) ? currency : throw new ArgumentException($"Unknown currency {currency}.", nameof(currency));

    private CatalogueProduct RequireProduct(string id) =>
        PhysicalProducts.SingleOrDefault(p => p.Id == id) ?? throw new ArgumentException($"Unknown product {id}.", nameof(id));

    private static decimal PriceIn(Dictionary<string, decimal> prices, string currency, string what) =>
        prices.TryGetValue(currency ?? "", out var price) ? price : throw new ArgumentException($"{what} has no price in {currency}.");

    private ShippingMethodSummaryModel RequireShippingMethod(string id, string currency, Func<CatalogueShippingMethod, bool> usable) =>
        ShippingMethods.SingleOrDefault(m => m.Id == id && usable(m))?.ToSummary(currency)
        ?? throw new ArgumentException($"Unknown shipping method {id}.", nameof(id));

    /// <summary>
    /// Prices a stored shipping method again, in a new currency.
    /// </summary>
    private void RepriceShippingMethod(ShippingMethodSummaryModel method, string currency) =>
        method.Price = PriceIn(ShippingMethods.Single(m => m.Id == method.Id).Prices, currency, method.Name);

    private UserAccount FindUser(string userId) => Users.SingleOrDefault(u => u.Id == userId);

    private EmailAvailableModel EmailAvailable(string email) =>
        new EmailAvailableModel { Available = !Users.Any(u => string.Equals(u.Email, email, StringComparison.OrdinalIgnoreCase)) };

    /// <summary>
    /// Checks a payment profile or token, exactly one of them, and charges the amount.
    /// </summary>
    private void Charge(string userId, string paymentProfileId, string paymentToken, decimal amount, string currency)
    {
        if (string.IsNullOrEmpty(paymentProfileId) == string.IsNullOrEmpty(paymentToken))
        {
            throw new ArgumentException("Exactly one of a payment profile and a payment token is needed.");
        }

        if (paymentProfileId != null && PaymentProfiles.GetValueOrDefault(userId ?? "")?.Any(p => p.Id == paymentProfileId) != true)
        {
            throw new ArgumentException($"Unknown payment profile {paymentProfileId}.", nameof(paymentProfileId));
        }

        PaymentGateway.Charge(amount, currency);
    }

    /// <summary>
    /// Strong customer authentication leaves the error and the action link for the page to come
    /// back to.
    /// </summary>
    private static ProcessInfoModel PendingAuthentication(Exception exception) => new ProcessInfoModel
    {
        Status = ProcessStatusEnum.Pending,
        Error = exception.Message,
        StrongCustomerAuthentication = new StrongCustomerAuthenticationModel { ActionLink = (string)exception.Data["ActionLink"] },
    };
}
