// Stands in for the outside package Bratalor.Central.WebClient.Domain: the web clients through
// which the library talks to the store's back end, with only the calls that the library makes.
// StoreBackEnd implements them all.
using Bratalor.Address.Domain.Country.Models;
using Bratalor.Address.Domain.Country.Queries;
using Bratalor.Address.Domain.Subdivision.Models;
using Bratalor.Address.Domain.Subdivision.Queries;
using Bratalor.Central.Cloud.Domain.Agreement.Models;
using Bratalor.Central.Cloud.Domain.Agreement.Queries;
using Bratalor.Central.Cloud.Domain.Common.Models;
using Bratalor.Central.Cloud.Domain.Currency.Models;
using Bratalor.Central.Cloud.Domain.Currency.Queries;
using Bratalor.Central.Cloud.Domain.Customer.Models;
using Bratalor.Central.Cloud.Domain.Customer.Queries;
using Bratalor.Central.Cloud.Domain.PaymentProfile.Models;
using Bratalor.Central.Cloud.Domain.PaymentProfile.Queries;
using Bratalor.Central.Cloud.Domain.PhysicalProduct.Models;
using Bratalor.Central.Cloud.Domain.PhysicalProduct.Queries;
using Bratalor.Central.Cloud.Domain.PhysicalProductCategories.Models;
using Bratalor.Central.Cloud.Domain.PhysicalProductCategories.Queries;
using Bratalor.Central.Cloud.Domain.Registration.Commands;
using Bratalor.Central.Cloud.Domain.Registration.Models;
using Bratalor.Central.Cloud.Domain.Registration.Queries;
using Bratalor.Central.Cloud.Domain.ShippingMethod.Models;
using Bratalor.Central.Cloud.Domain.ShippingMethod.Queries;
using Bratalor.Central.Cloud.Domain.ShoppingCart.Commands;
using Bratalor.Central.Cloud.Domain.ShoppingCart.Models;
using Bratalor.Central.Cloud.Domain.ShoppingCart.Queries;
using Bratalor.Central.Cloud.Domain.SoftwareProduct.Models;
using Bratalor.Central.Cloud.Domain.SoftwareProduct.Queries;

namespace Bratalor.Central.WebClient.Domain.Agreement
{
    public interface IAgreementWebClient
    {
        Task<AgreementModel> HandleAsync(AgreementGetByIdWithCacheQuery query);
    }
}

namespace Bratalor.Central.WebClient.Domain.Country
{
    public interface ICountryWebClient
    {
        Task<IEnumerable<CountryModel>> HandleAsync(CountryGetAllQuery query);
    }
}

namespace Bratalor.Central.WebClient.Domain.Currency
{
    public interface ICurrencyWebClient
    {
        Task<IEnumerable<CurrencyModel>> HandleAsync(CurrencyGetAllFromCacheQuery query);
    }
}

namespace Bratalor.Central.WebClient.Domain.Customer
{
    public interface ICustomerWebClient
    {
        Task<IEnumerable<MedicalCredentialModel>> HandleAsync(CustomerGetAllMedicalCredentialsFromCacheQuery query);
    }
}

namespace Bratalor.Central.WebClient.Domain.PaymentProfile
{
    public interface IPaymentProfileWebClient
    {
        Task<PagedResultModel<PaymentProfileModel>> HandleAsync(PaymentProfileGetAllQuery query);
    }
}

namespace Bratalor.Central.WebClient.Domain.PhysicalProduct
{
    public interface IPhysicalProductWebClient
    {
        Task<IEnumerable<PhysicalProductWithDetailsModel>> HandleAsync(PhysicalProductGetAllWithDetailsFromCacheQuery query);
        Task<PhysicalProductWithExpandedDetailsModel> HandleAsync(PhysicalProductGetByIdWithExpandedDetailsFromCacheQuery query);
    }
}

namespace Bratalor.Central.WebClient.Domain.PhysicalProductCategories
{
    public interface IPhysicalProductCategoriesWebClient
    {
        Task<PhysicalProductCategoriesResultModel> HandleAsync(PhysicalProductCategoriesGetFromCacheQuery query);
    }
}

namespace Bratalor.Central.WebClient.Domain.Promotion
{
    /// <summary>
    /// The library holds this client but makes no call through it.
    /// </summary>
    public interface IPromotionWebClient
    {
    }
}

namespace Bratalor.Central.WebClient.Domain.Registration
{
    public interface IRegistrationWebClient
    {
        Task<RegistrationModel> HandleAsync(RegistrationGetByIdQuery query);
        Task<EmailAvailableModel> HandleAsync(RegistrationGetEmailAvailableQuery query);
        Task<RegistrationModel> HandleAsync<TRequest>(RegistrationCommand<TRequest> command);
    }
}

namespace Bratalor.Central.WebClient.Domain.ShippingMethod
{
    public interface IShippingMethodWebClient
    {
        Task<IEnumerable<ShippingMethodSummaryModel>> HandleAsync(ShippingMethodGetAllSummariesFromCacheQuery query);
    }
}

namespace Bratalor.Central.WebClient.Domain.ShoppingCart
{
    public interface IShoppingCartWebClient
    {
        Task<ShoppingCartModel> HandleAsync(ShoppingCartGetByIdQuery query);
        Task<EmailAvailableModel> HandleAsync(ShoppingCartGetEmailAvailableQuery query);
        Task<ShoppingCartModel> HandleAsync<TRequest>(ShoppingCartCommand<TRequest> command);
    }
}

namespace Bratalor.Central.WebClient.Domain.SoftwareProduct
{
    public interface ISoftwareProductWebClient
    {
        Task<SoftwareProductModel> HandleAsync(SoftwareProductGetByIdFromCacheQuery query);
        Task<IEnumerable<SoftwareProductLibraryModel>> HandleAsync(SoftwareProductGetAllLibrariesFromCacheQuery query);
    }
}

namespace Bratalor.Central.WebClient.Domain.Subdivision
{
    public interface ISubdivisionWebClient
    {
        Task<IEnumerable<SubdivisionModel>> HandleAsync(SubdivisionGetAllQuery query);
    }
}
