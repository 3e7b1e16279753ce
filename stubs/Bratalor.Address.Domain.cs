// Stands in for the outside package Bratalor.Address.Domain: only the members that the library
// and the back end's replacement use.
namespace Bratalor.Address.Domain.Common.Models
{
    public class StreetAddressModel
    {
        public string Line1 { get; set; }
        public string Line2 { get; set; }
        public string City { get; set; }
        public string Country { get; set; }
        public string Subdivision { get; set; }
        public string PostalCode { get; set; }
    }
}

namespace Bratalor.Address.Domain.Country.Models
{
    public class CountryModel
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public bool SubdivisionRequired { get; set; }
    }
}

namespace Bratalor.Address.Domain.Country.Queries
{
    public class CountryGetAllQuery
    {
    }
}

namespace Bratalor.Address.Domain.Subdivision.Models
{
    public class SubdivisionModel
    {
        public string Id { get; set; }
        public string Name { get; set; }
    }
}

namespace Bratalor.Address.Domain.Subdivision.Queries
{
    public class SubdivisionGetAllQuery
    {
        public string CountryId { get; set; }
    }
}
