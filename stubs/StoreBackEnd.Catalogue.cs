// The catalogue of the store's back end's replacement (StoreBackEnd.cs), seeded plainly in code.
using Bratalor.Address.Domain.Country.Models;
using Bratalor.Address.Domain.Subdivision.Models;
using Bratalor.Central.Cloud.Domain.Agreement.Models;
using Bratalor.Central.Cloud.Domain.Common.Models;
using Bratalor.Central.Cloud.Domain.Currency.Models;
using Bratalor.Central.Cloud.Domain.Customer.Models;
using Bratalor.Central.Cloud.Domain.PaymentProfile.Models;
using Bratalor.Central.Cloud.Domain.PhysicalProduct.Models;
using Bratalor.Central.Cloud.Domain.PhysicalProductCategories.Models;
using Bratalor.Central.Cloud.Domain.Promotion.Models;
using Bratalor.Central.Cloud.Domain.ShippingMethod.Models;
using Bratalor.Central.Cloud.Domain.SoftwareProduct.Models;

namespace Stubs;

public partial class StoreBackEnd
{
    public List<CurrencyModel> Currencies { get; } = new()
    {
        new CurrencyModel { Id = "USD", Default = true },
        new CurrencyModel { Id = "EUR" },
    };

    public List<CountryModel> Countries { get; } = new()
    {
        new CountryModel { Id = "US", Name = "United States", SubdivisionRequired = true },
        new CountryModel { Id = "SG", Name = "Singapore" },
    };

    /// <summary>
    /// By country id.
    /// </summary>
    public Dictionary<string, List<SubdivisionModel>> Subdivisions { get; } = new()
    {
        ["US"] = new()
        {
            new SubdivisionModel { Id = "CA", Name = "California" },
            new SubdivisionModel { Id = "NY", Name = "New York" },
            new SubdivisionModel { Id = "TX", Name = "Texas" },
        },
    };

    public List<CatalogueShippingMethod> ShippingMethods { get; } = new()
    {
        new CatalogueShippingMethod { Id = "ground", Name = "Ground", MinimumDays = 3, MaximumDays = 5, Prices = new() { ["USD"] = 7m, ["EUR"] = 6.5m }, CountryIds = new() { "US" } },
        new CatalogueShippingMethod { Id = "express", Name = "Express", MinimumDays = 1, MaximumDays = 1, Prices = new() { ["USD"] = 25m, ["EUR"] = 23m }, CountryIds = new() { "US", "SG" } },
        new CatalogueShippingMethod { Id = "international", Name = "International", MinimumDays = 7, MaximumDays = 14, Prices = new() { ["USD"] = 30m, ["EUR"] = 28m }, CountryIds = new() { "SG" }, ForRegistration = false },
        new CatalogueShippingMethod { Id = "pick-up", Name = "Office Pick-Up", MinimumDays = 1, MaximumDays = 1, Prices = new() { ["USD"] = 0m, ["EUR"] = 0m }, CountryIds = new() { "US" }, ForShoppingCart = false, PickUp = true },
    };

    public List<PhysicalProductCategoryModel> Categories { get; } = new()
    {
        new PhysicalProductCategoryModel { Id = "devices" },
        new PhysicalProductCategoryModel { Id = "accessories" },
        new PhysicalProductCategoryModel { Id = "service" },
    };

    public List<CatalogueProduct> PhysicalProducts { get; } = new()
    {
        new CatalogueProduct { Id = "hand-cradle", Name = "Hand Cradle", ComponentId = "component-hand-cradle", Prices = new() { ["USD"] = 49m, ["EUR"] = 45m }, CategoryIds = new() { "devices" }, SoftwareProductIds = new() { "balance", "compass2" } },
        new CatalogueProduct { Id = "sensor-pad", Name = "Sensor Pad", ComponentId = "component-sensor-pad", Prices = new() { ["USD"] = 19.5m, ["EUR"] = 18m }, CategoryIds = new() { "accessories" }, SoftwareProductIds = new() { "balance" } },
        new CatalogueProduct { Id = "carry-case", Name = "Carry Case", ComponentId = "component-carry-case", Prices = new() { ["USD"] = 12m, ["EUR"] = 11m }, CategoryIds = new() { "accessories" }, SoftwareProductIds = new() { "link_personal" } },
        new CatalogueProduct { Id = "old-cradle", Name = "Old Hand Cradle", ComponentId = "component-old-cradle", Prices = new() { ["USD"] = 39m }, CategoryIds = new() { "devices" }, Archived = true },
        new CatalogueProduct { Id = "service-kit", Name = "Service Kit", ComponentId = "component-service-kit", Prices = new() { ["USD"] = 99m }, CategoryIds = new() { "service" }, InternalOnly = true },
    };

    /// <summary>
    /// Saved cards by customer (user) id.
    /// </summary>
    public Dictionary<string, List<PaymentProfileModel>> PaymentProfiles { get; } = new()
    {
        ["user-1"] = new() { new PaymentProfileModel { Id = "profile-1", Name = new PersonNameSummaryModel { FirstName = "Ann", LastName = "Lee" } } },
    };

    public List<UserAccount> Users { get; } = new()
    {
        new UserAccount { Id = "user-1", Email = "ann@shop.example", SoftwareProductIds = new() { "compass2" } },
        new UserAccount { Id = "user-2", Email = "bob@shop.example" },
    };

    public List<CatalogueSoftwareProduct> SoftwareProducts { get; } = new()
    {
        new CatalogueSoftwareProduct
        {
            Id = "balance", SystemId = "pro", Name = "Balance", AgreementId = "terms-pro",
            Addons = new()
            {
                new CatalogueAddon { Id = "reports", Name = "Reports", Prices = new() { ["USD"] = 5m, ["EUR"] = 4.5m }, IsReoccurring = true },
                new CatalogueAddon { Id = "coaching", Name = "Coaching", Prices = new() { ["USD"] = 3m, ["EUR"] = 2.7m }, IsReoccurring = true },
                new CatalogueAddon { Id = "library-pack", Name = "Library Pack", Prices = new() { ["USD"] = 30m, ["EUR"] = 27m }, LibraryRequired = true },
            },
            MonthPrices = new() { ["USD"] = 20m, ["EUR"] = 18m },
            YearPrices = new() { ["USD"] = 200m, ["EUR"] = 180m },
            SetupPrices = new() { ["USD"] = 10m, ["EUR"] = 9m },
            HandCradlePrices = new() { ["USD"] = 50m, ["EUR"] = 45m },
            GenderRequired = true, DateOfBirthRequired = true, MinimumAge = 18, HasReferralProgram = true,
        },
        new CatalogueSoftwareProduct
        {
            Id = "compass2", SystemId = "compass", Name = "Compass 2", AgreementId = "terms-pro", LibraryRequired = true,
            MonthPrices = new() { ["USD"] = 30m, ["EUR"] = 27m },
            HandCradlePrices = new() { ["USD"] = 60m, ["EUR"] = 55m },
            HasReferralProgram = true, UseReferralCode = true,
        },
        new CatalogueSoftwareProduct
        {
            Id = "link_personal", SystemId = "link", Name = "Link Personal", AgreementId = "terms-link",
            MonthPrices = new() { ["USD"] = 9m, ["EUR"] = 8m },
            YearPrices = new() { ["USD"] = 90m, ["EUR"] = 80m },
        },
    };

    /// <summary>
    /// By software product id.
    /// </summary>
    public Dictionary<string, List<CatalogueLibrary>> Libraries { get; } = new()
    {
        ["balance"] = new()
        {
            new CatalogueLibrary { Name = "Balance Standard" },
            new CatalogueLibrary { Name = "Balance Promo", OnlyShowWithPromotion = true },
        },
        ["compass2"] = new()
        {
            new CatalogueLibrary { Name = "Compass Standard" },
            new CatalogueLibrary { Name = "Compass Clinical", RequiresMedicalCredentials = true },
            new CatalogueLibrary { Name = "Compass Promo", OnlyShowWithPromotion = true },
        },
    };

    public List<PromotionModel> Promotions { get; } = new()
    {
        new PromotionModel
        {
            Id = "spring", Active = true, SoftwareProductIds = new[] { "balance", "compass2" },
            AllowYearlySubscription = true, AllowPickUp = true,
            BalanceLibraryNames = new[] { "Balance Promo" }, Compass2LibraryNames = new[] { "Compass Promo" },
        },
        new PromotionModel { Id = "autumn", SoftwareProductIds = new[] { "balance" }, AllowMonthlySubscription = true },
    };

    /// <summary>
    /// By agreement id.
    /// </summary>
    public Dictionary<string, AgreementModel> Agreements { get; } = new()
    {
        ["terms-pro"] = new AgreementModel { AggregateInfo = new AggregateInfoModel { Version = 3 } },
        ["terms-link"] = new AgreementModel { AggregateInfo = new AggregateInfoModel { Version = 1 } },
    };

    public List<MedicalCredentialModel> MedicalCredentials { get; } = new()
    {
        new MedicalCredentialModel { Name = "Doctor of Medicine" },
        new MedicalCredentialModel { Name = "Registered Nurse" },
    };

    public List<string> ReferralCodes { get; } = new() { "FRIEND-2026" };
}

public class CatalogueSoftwareProduct
{
    public string Id { get; set; }
    public string SystemId { get; set; }
    public string Name { get; set; }
    public string AgreementId { get; set; }
    public List<CatalogueAddon> Addons { get; set; } = new();
    public bool LibraryRequired { get; set; }
    public Dictionary<string, decimal> MonthPrices { get; set; } = new();

    /// <summary>
    /// Empty where the product is sold monthly only.
    /// </summary>
    public Dictionary<string, decimal> YearPrices { get; set; } = new();

    public Dictionary<string, decimal> SetupPrices { get; set; } = new();

    /// <summary>
    /// Empty where the product comes without a hand cradle.
    /// </summary>
    public Dictionary<string, decimal> HandCradlePrices { get; set; } = new();

    public bool GenderRequired { get; set; }
    public bool DateOfBirthRequired { get; set; }
    public int? MinimumAge { get; set; }
    public bool UseReferralCode { get; set; }
    public bool HasReferralProgram { get; set; }
    public bool MedicalCredentialsRequired { get; set; }

    public SoftwareProductModel ToModel(string currency) => new SoftwareProductModel
    {
        Id = Id,
        SystemId = SystemId,
        Name = Name,
        AgreementId = AgreementId,
        Addons = Addons.Select(a => new SoftwareProductAddonModel
        {
            Id = a.Id,
            Name = a.Name,
            Price = a.Prices.GetValueOrDefault(currency),
            LibraryRequired = a.LibraryRequired,
            IsReoccurring = a.IsReoccurring,
        }).ToList(),
        LibraryRequired = LibraryRequired,
        Subscription = new SoftwareProductSubscriptionModel
        {
            MonthPrice = MonthPrices.GetValueOrDefault(currency),
            YearPrice = YearPrices.TryGetValue(currency, out var yearPrice) ? yearPrice : null,
        },
        HandCradle = HandCradlePrices.TryGetValue(currency, out var handCradle) ? new SoftwareProductPriceModel { Price = handCradle } : null,
        Setup = SetupPrices.TryGetValue(currency, out var setup) ? new SoftwareProductPriceModel { Price = setup } : null,
        GenderRequired = GenderRequired,
        DateOfBirthRequired = DateOfBirthRequired,
        MinimumAge = MinimumAge,
        UseReferralCode = UseReferralCode,
        HasReferralProgram = HasReferralProgram,
        MedicalCredentialsRequired = MedicalCredentialsRequired,
    };
}

public class CatalogueAddon
{
    public string Id { get; set; }
    public string Name { get; set; }
    public Dictionary<string, decimal> Prices { get; set; } = new();
    public bool LibraryRequired { get; set; }
    public bool IsReoccurring { get; set; }
}

public class CatalogueLibrary
{
    public string Name { get; set; }
    public bool OnlyShowWithPromotion { get; set; }
    public bool RequiresMedicalCredentials { get; set; }
}

public class CatalogueShippingMethod
{
    public string Id { get; set; }
    public string Name { get; set; }
    public int MinimumDays { get; set; }
    public int MaximumDays { get; set; }
    public Dictionary<string, decimal> Prices { get; set; } = new();
    public List<string> CountryIds { get; set; } = new();
    public bool ForShoppingCart { get; set; } = true;
    public bool ForRegistration { get; set; } = true;
    public bool PickUp { get; set; }

    public ShippingMethodSummaryModel ToSummary(string currency) => new ShippingMethodSummaryModel
    {
        Id = Id,
        Name = Name,
        MinimumDays = MinimumDays,
        MaximumDays = MaximumDays,
        Price = Prices.GetValueOrDefault(currency ?? ""),
        PickUp = PickUp,
    };
}

public class CatalogueProduct
{
    public string Id { get; set; }
    public string Name { get; set; }
    public string ComponentId { get; set; }
    public Dictionary<string, decimal> Prices { get; set; } = new();
    public List<string> CategoryIds { get; set; } = new();
    public bool Archived { get; set; }
    public bool InternalOnly { get; set; }

    /// <summary>
    /// The software products that this product is hardware for.
    /// </summary>
    public List<string> SoftwareProductIds { get; set; } = new();

    public PhysicalProductModel ToModel() => new PhysicalProductModel
    {
        Id = Id,
        CategoryIds = CategoryIds,
        Image = new ImageModel { Html = $"<img src=\"/images/{Id}.png\" alt=\"{Name}\" />" },
    };

    public ComponentModel ToComponent(string currency) => new ComponentModel
    {
        Id = ComponentId,
        Name = Name,
        Price = Prices.TryGetValue(currency ?? "", out var price) ? price : null,
    };
}

public class UserAccount
{
    public string Id { get; set; }
    public string Email { get; set; }

    /// <summary>
    /// The software products that the user already owns.
    /// </summary>
    public List<string> SoftwareProductIds { get; set; } = new();
}
