/*
 * Wraps the country and subdivision web clients behind IAddressService. Each method sends one
 * query, awaits the client's enumerable result and copies it into a new List, so callers get a
 * list they can change rather than null.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Bratalor.Address.Domain.Country.Models;
using Bratalor.Address.Domain.Country.Queries;
using Bratalor.Address.Domain.Subdivision.Models;
using Bratalor.Address.Domain.Subdivision.Queries;
using Bratalor.Central.WebClient.Domain.Country;
using Bratalor.Central.WebClient.Domain.Subdivision;
using Bratalor.Central.Store.Domain.Common;


namespace Bratalor.Central.Store.Domain.Common
{
    public class AddressService : IAddressService
    {
        private readonly ICountryWebClient countryWebClient;
        private readonly ISubdivisionWebClient subdivisionWebClient;

        public AddressService(ICountryWebClient countryWebClient, ISubdivisionWebClient subdivisionWebClient)
        {
            this.countryWebClient = countryWebClient;
            this.subdivisionWebClient = subdivisionWebClient;
        }

        /// <summary>
        /// A null client result becomes an empty list, so callers cannot tell a null reply from an
        /// empty one.
        /// </summary>
        public async Task<List<CountryModel>> GetAllCountriesAsync()
        {
            var countries = await this.countryWebClient.HandleAsync(new CountryGetAllQuery());
            return countries?.ToList() ?? new List<CountryModel>();
        }

        /// <summary>
        /// A null result gives an empty list.
        /// </summary>
        public async Task<List<SubdivisionModel>> GetAllSubdivisionsForCountryAsync(string countryId)
        {
            // countryId is passed through unchecked as the query's CountryId.
            var subdivisions = await this.subdivisionWebClient.HandleAsync(new SubdivisionGetAllQuery { CountryId = countryId});
            return subdivisions?.ToList() ?? new List<SubdivisionModel>();
        }
    }
}
