/*
 * Formats a shipping method label with its delivery window. Equal bounds give one figure, singular
 * when it is 1 or less, e.g. "Ground (1 Business Day)". Otherwise it gives a range, e.g. minimum 3
 * and maximum 5 gives "Ground (3 - 5 Business Days)".
 */
using Bratalor.Central.Cloud.Domain.ShippingMethod.Models;

namespace Bratalor.Central.Store.Domain.Common.Extensions
{
    public static class FormatShippingMethodExtension
    {
        public static string FormatShippingMethodName(this ShippingMethodSummaryModel shippingMethod)
        {
            if (shippingMethod.MaximumDays == shippingMethod.MinimumDays)
            {
                return shippingMethod.MaximumDays > 1
                    ? $"{shippingMethod.Name} ({shippingMethod.MaximumDays} Business Days)"
                    : $"{shippingMethod.Name} ({shippingMethod.MaximumDays} Business Day)";
            }

            return $"{shippingMethod.Name} ({shippingMethod.MinimumDays} - {shippingMethod.MaximumDays} Business Days)";
        }
    }
}
