/*
 * Lists all countries asynchronously, and the subdivisions of a country selected by a nullable id.
 */
using Bratalor.Address.Domain.Country.Models;
using Bratalor.Address.Domain.Subdivision.Models;

namespace Bratalor.Central.Store.Domain.Common;

public interface IAddressService
{
    Task<List<CountryModel>> GetAllCountriesAsync();
    Task<List<SubdivisionModel>> GetAllSubdivisionsForCountryAsync(string? countryId);
}
