/*
 * Maps configured payment gateway handles to display labels. Handles are compared in a fixed order
 * (default, then EUR, then USD), so if two configured handles are equal the first label wins, and
 * an unmatched handle yields "Unknown". The default handle is returned for any currency.
 */
namespace Bratalor.Central.Store.Domain.Common
{
    public class PaymentGatewayHelper
    {
        private readonly ICommonConfiguration commonConfiguration;

        public PaymentGatewayHelper(ICommonConfiguration commonConfiguration) =>
            this.commonConfiguration = commonConfiguration;

        public string GetDefaultGatewayHandle(
            string currency) =>
            commonConfiguration.ChargifyDefaultGatewayHandle;

        public string GetGatewayName(string gatewayHandle)
        {
            if (commonConfiguration.ChargifyDefaultGatewayHandle == gatewayHandle)
            {
                return "Stripe (USD/EUR)";
            }

            if (commonConfiguration.ChargifyCyberSourceEurGatewayHandle == gatewayHandle)
            {
                return "CyberSource (EUR)";
            }

            if (commonConfiguration.ChargifyCyberSourceUsdGatewayHandle == gatewayHandle)
            {
                return "CyberSource (USD)";
            }

            return "Unknown";
        }
    }
}
