/*
 * Exposes three read-only gateway handle strings: a default one, and one each for USD and EUR.
 */
namespace Bratalor.Central.Store.Domain.Common;

public interface ICommonConfiguration
{
    string ChargifyDefaultGatewayHandle { get; }
    string ChargifyCyberSourceUsdGatewayHandle { get; }
    string ChargifyCyberSourceEurGatewayHandle { get; }
}
