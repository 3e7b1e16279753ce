// Stands in for the web app's settings, which the app hands in as ICommonConfiguration: plain
// values kept in memory.
using Bratalor.Central.Store.Domain.Common;

namespace Stubs.WebApp;

public class CommonConfiguration : ICommonConfiguration
{
    public string ChargifyDefaultGatewayHandle { get; set; } = "default-gateway";
    public string ChargifyCyberSourceUsdGatewayHandle { get; set; } = "cybersource-usd";
    public string ChargifyCyberSourceEurGatewayHandle { get; set; } = "cybersource-eur";
}
