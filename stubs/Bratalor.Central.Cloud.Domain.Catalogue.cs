// Stands in for the catalogue part of the outside package Bratalor.Central.Cloud.Domain
// (agreements, currencies, customers, payment profiles, products, promotions, shipping methods,
// subscriptions): only the members that the library and the back end's replacement use.
using Bratalor.Central.Cloud.Domain.Common.Models;

namespace Bratalor.Central.Cloud.Domain.Agreement.Models
{
    public class AgreementModel
    {
        public AggregateInfoModel AggregateInfo { get; set; }
    }
}

namespace Bratalor.Central.Cloud.Domain.Agreement.Queries
{
    public class AgreementGetByIdWithCacheQuery
    {
        public string Id { get; set; }
    }
}

namespace Bratalor.Central.Cloud.Domain.Currency.Models
{
    public class CurrencyModel
    {
        public string Id { get; set; }
        public bool Default { get; set; }
    }
}

namespace Bratalor.Central.Cloud.Domain.Currency.Queries
{
    public class CurrencyGetAllFromCacheQuery
    {
    }
}

namespace Bratalor.Central.Cloud.Domain.Customer.Models
{
    public class MedicalCredentialModel
    {
        public string Name { get; set; }
    }

    public class CustomerMetadataMedicalCredentialsModel
    {
        public string Name { get; set; }
        public bool CustomName { get; set; }
        public string DocumentNumber { get; set; }
        public string IssuedBy { get; set; }
        public DateModel IssuedDate { get; set; }
    }
}

namespace Bratalor.Central.Cloud.Domain.Customer.Queries
{
    public class CustomerGetAllMedicalCredentialsFromCacheQuery
    {
    }
}

namespace Bratalor.Central.Cloud.Domain.PaymentProfile.Models
{
    public class PaymentProfileModel
    {
        public string Id { get; set; }
        public PersonNameSummaryModel Name { get; set; }
    }
}

namespace Bratalor.Central.Cloud.Domain.PaymentProfile.Queries
{
    public class PaymentProfileGetAllQuery
    {
        public string CustomerId { get; set; }
        public bool Paged { get; set; }
    }
}

namespace Bratalor.Central.Cloud.Domain.PhysicalProduct.Models
{
    public class PhysicalProductWithDetailsModel
    {
        public PhysicalProductModel PhysicalProduct { get; set; }
        public ComponentModel Component { get; set; }
    }

    public class PhysicalProductWithExpandedDetailsModel
    {
        public PhysicalProductModel PhysicalProduct { get; set; }
        public ComponentModel Component { get; set; }
    }

    public class PhysicalProductModel
    {
        public string Id { get; set; }
        public IEnumerable<string> CategoryIds { get; set; }
        public ImageModel Image { get; set; }
    }

    public class ImageModel
    {
        public string Html { get; set; }
    }

    /// <summary>
    /// The billing component that sells the product, priced in the asked currency.
    /// </summary>
    public class ComponentModel
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public decimal? Price { get; set; }
    }
}

namespace Bratalor.Central.Cloud.Domain.PhysicalProduct.Queries
{
    public class PhysicalProductGetAllWithDetailsFromCacheQuery
    {
        public bool Archived { get; set; }
        public bool InternalOnly { get; set; }
        public string Currency { get; set; }
        public string SoftwareProductId { get; set; }
    }

    public class PhysicalProductGetByIdWithExpandedDetailsFromCacheQuery
    {
        public string Id { get; set; }
        public string Currency { get; set; }
    }
}

namespace Bratalor.Central.Cloud.Domain.PhysicalProductCategories.Models
{
    public class PhysicalProductCategoryModel
    {
        public string Id { get; set; }
    }

    public class PhysicalProductCategoriesResultModel
    {
        public IEnumerable<PhysicalProductCategoryModel> Categories { get; set; }
    }
}

namespace Bratalor.Central.Cloud.Domain.PhysicalProductCategories.Queries
{
    public class PhysicalProductCategoriesGetFromCacheQuery
    {
    }
}

namespace Bratalor.Central.Cloud.Domain.Promotion.Models
{
    public class PromotionWithDetailsModel
    {
        public PromotionModel Promotion { get; set; }
    }

    public class PromotionModel
    {
        public string Id { get; set; }
        public bool Active { get; set; }
        public IEnumerable<string> SoftwareProductIds { get; set; }
        public bool AllowMonthlySubscription { get; set; }
        public bool AllowYearlySubscription { get; set; }
        public bool AllowPickUp { get; set; }
        public bool BlockReferrals { get; set; }
        public IEnumerable<string> BalanceLibraryNames { get; set; }
        public IEnumerable<string> Compass2LibraryNames { get; set; }
        public IEnumerable<string> Compass5LibraryNames { get; set; }
        public IEnumerable<string> LucidLibraryNames { get; set; }
    }
}

namespace Bratalor.Central.Cloud.Domain.ShippingMethod.Models
{
    public class ShippingMethodSummaryModel
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public int MinimumDays { get; set; }
        public int MaximumDays { get; set; }
        public decimal Price { get; set; }
        public bool PickUp { get; set; }
    }
}

namespace Bratalor.Central.Cloud.Domain.ShippingMethod.Queries
{
    public class ShippingMethodGetAllSummariesFromCacheQuery
    {
        public ShippingMethodGetAllQuery Query { get; set; }
    }

    public class ShippingMethodGetAllQuery
    {
        public string Country { get; set; }
        public string Currency { get; set; }
        public bool ShoppingCart { get; set; }
        public bool Registration { get; set; }
        public bool IncludePickUp { get; set; }
    }
}

namespace Bratalor.Central.Cloud.Domain.SoftwareProduct.Models
{
    public class SoftwareProductModel
    {
        public string Id { get; set; }
        public string SystemId { get; set; }
        public string Name { get; set; }
        public string AgreementId { get; set; }
        public IEnumerable<SoftwareProductAddonModel> Addons { get; set; }
        public bool LibraryRequired { get; set; }
        public SoftwareProductSubscriptionModel Subscription { get; set; }
        public SoftwareProductPriceModel HandCradle { get; set; }
        public SoftwareProductPriceModel Setup { get; set; }
        public bool GenderRequired { get; set; }
        public bool DateOfBirthRequired { get; set; }
        public int? MinimumAge { get; set; }
        public bool UseReferralCode { get; set; }
        public bool HasReferralProgram { get; set; }
        public bool MedicalCredentialsRequired { get; set; }
    }

    public class SoftwareProductAddonModel
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public decimal Price { get; set; }
        public bool LibraryRequired { get; set; }
        public bool IsReoccurring { get; set; }
    }

    public class SoftwareProductSubscriptionModel
    {
        public decimal MonthPrice { get; set; }
        public decimal? YearPrice { get; set; }
    }

    public class SoftwareProductPriceModel
    {
        public decimal Price { get; set; }
    }

    public class SoftwareProductLibraryModel
    {
        public string Name { get; set; }
        public bool OnlyShowWithPromotion { get; set; }
    }
}

namespace Bratalor.Central.Cloud.Domain.SoftwareProduct.Queries
{
    public class SoftwareProductGetByIdFromCacheQuery
    {
        public string Id { get; set; }
        public string Currency { get; set; }
    }

    public class SoftwareProductGetAllLibrariesFromCacheQuery
    {
        public string Id { get; set; }
    }
}

namespace Bratalor.Central.Cloud.Domain.Subscription.Models
{
    public enum SubscriptionPaymentFrequencyEnum
    {
        Monthly,
        Yearly,
    }
}
