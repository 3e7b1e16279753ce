// Stands in for the shopping cart part of the outside package Bratalor.Central.Cloud.Domain: only
// the members that the library and the back end's replacement use.
using Bratalor.Address.Domain.Common.Models;
using Bratalor.Central.Cloud.Domain.Common.Models;
using Bratalor.Central.Cloud.Domain.ShippingMethod.Models;

namespace Bratalor.Central.Cloud.Domain.ShoppingCart.Commands
{
    /// <summary>
    /// The empty identifier creates a cart; the other names a saved cart and the ETag it was read
    /// with.
    /// </summary>
    public class ShoppingCartIdentifier
    {
        public ShoppingCartIdentifier()
        {
        }

        public ShoppingCartIdentifier(string id, string eTag)
        {
            Id = id;
            ETag = eTag;
        }

        public string Id { get; }
        public string ETag { get; }
    }

    public class ShoppingCartCommand<TRequest>
    {
        public ShoppingCartCommand(ShoppingCartIdentifier identifier, TRequest request)
        {
            Identifier = identifier;
            Request = request;
        }

        public ShoppingCartIdentifier Identifier { get; }
        public TRequest Request { get; }
    }
}

namespace Bratalor.Central.Cloud.Domain.ShoppingCart.Commands.Requests
{
    public class ShoppingCartCreateRequest
    {
        public IEnumerable<ShoppingCartItemCreateRequest> Items { get; set; }
        public string Currency { get; set; }
        public string UserId { get; set; }
    }

    public class ShoppingCartItemCreateRequest
    {
        public string Id { get; set; }
        public int Quantity { get; set; }
    }

    public class ShoppingCartChangeItemsRequest
    {
        public IEnumerable<ShoppingCartItemCreateRequest> Items { get; set; }
    }

    public class ShoppingCartChangeCurrencyRequest
    {
        public string Currency { get; set; }
    }

    public class ShoppingCartChangeUserIdRequest
    {
        public string UserId { get; set; }
    }

    public class ShoppingCartChangeCustomerRequest
    {
        public PersonNameSummaryModel Name { get; set; }
        public string Email { get; set; }
        public string Phone { get; set; }
    }

    public class ShoppingCartChangeShippingRequest
    {
        public string MethodId { get; set; }
        public StreetAddressModel Address { get; set; }
        public string Addressee { get; set; }
        public string Phone { get; set; }
    }

    public class ShoppingCartChangePaymentTokenErrorRequest
    {
        public string Error { get; set; }
    }

    public class ShoppingCartProcessRequest
    {
        public string PaymentProfileId { get; set; }
        public string PaymentToken { get; set; }
    }
}

namespace Bratalor.Central.Cloud.Domain.ShoppingCart.Models
{
    public class ShoppingCartModel
    {
        public string Id { get; set; }
        public string ETag { get; set; }
        public string UserId { get; set; }
        public string UserEmail { get; set; }
        public string Currency { get; set; }
        public IEnumerable<ShoppingCartItemModel> Items { get; set; }
        public ShoppingCartCustomerModel Customer { get; set; }
        public ShoppingCartShippingModel Shipping { get; set; }
        public ProcessInfoModel ProcessInfo { get; set; }
        public decimal Subtotal { get; set; }
    }

    public class ShoppingCartItemModel
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public int Quantity { get; set; }
        public decimal Price { get; set; }
        public decimal Total { get; set; }
        public string HtmlImage { get; set; }
        public string ChargifyId { get; set; }
    }

    public class ShoppingCartCustomerModel
    {
        public PersonNameSummaryModel Name { get; set; }
        public string Email { get; set; }
        public string Phone { get; set; }
    }

    public class ShoppingCartShippingModel
    {
        public string Addressee { get; set; }
        public string Phone { get; set; }
        public StreetAddressModel Address { get; set; }
        public ShippingMethodSummaryModel Method { get; set; }
    }
}

namespace Bratalor.Central.Cloud.Domain.ShoppingCart.Queries
{
    public class ShoppingCartGetByIdQuery
    {
        public string Id { get; set; }
    }

    public class ShoppingCartGetEmailAvailableQuery
    {
        public string Email { get; set; }
    }
}
