namespace Bratalor.Central.Store.Domain.Common;

/// <summary>
/// One shipping method as a shipping step lists it; Name already holds the delivery days.
/// </summary>
public class ShippingMethodSummaryViewModel
{
    public string Id { get; set; }

    public string Name { get; set; }

    public decimal Price { get; set; }

    public bool PickUp { get; set; }
}
