// The catalogue of the store's back end's replacement (StoreBackEnd.cs), seeded plainly in code.
using Bratalor.Address.Domain.Country.Models;
using Bratalor.Address.Domain.Subdivision.Models;
using Bratalor.Central.Cloud.Domain.Common.Models;
using Bratalor.Central.Cloud.Domain.Currency.Models;
using Bratalor.Central.Cloud.Domain.PaymentProfile.Models;
using Bratalor.Central.Cloud.Domain.PhysicalProduct.Models;
using Bratalor.Central.Cloud.Domain.PhysicalProductCategories.Models;
using Bratalor.Central.Cloud.Domain.ShippingMethod.Models;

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
        new CatalogueProduct { Id = "carry-case", Name = "Carry Case", ComponentId = "component-carry-case", Prices = new() { ["USD"] = 12m, ["EUR"] = 11m }, CategoryIds = new() { "accessories" } },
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
