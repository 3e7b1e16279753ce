// The shopping carts of the store's back end's replacement (StoreBackEnd.cs).
using Bratalor.Central.Cloud.Domain.Common.Models;
using Bratalor.Central.Cloud.Domain.ShoppingCart.Commands;
using Bratalor.Central.Cloud.Domain.ShoppingCart.Commands.Requests;
using Bratalor.Central.Cloud.Domain.ShoppingCart.Models;
using Bratalor.Central.Cloud.Domain.ShoppingCart.Queries;
using Bratalor.Central.WebClient.Domain.ShoppingCart;
using Bratalor.Chargify.Domain.Common.Exceptions;

namespace Stubs;

public partial class StoreBackEnd : IShoppingCartWebClient
{
    private readonly Dictionary<string, ShoppingCartModel> shoppingCarts = new();

    public Task<ShoppingCartModel> HandleAsync(ShoppingCartGetByIdQuery query) => Answer(shoppingCarts.GetValueOrDefault(query.Id));

    public Task<EmailAvailableModel> HandleAsync(ShoppingCartGetEmailAvailableQuery query) => Task.FromResult(EmailAvailable(query.Email));

    public Task<ShoppingCartModel> HandleAsync<TRequest>(ShoppingCartCommand<TRequest> command)
    {
        if (command.Request is ShoppingCartCreateRequest create)
        {
            var created = new ShoppingCartModel { Id = NewTag(), Currency = RequireCurrency(create.Currency) };
            PriceItems(created, create.Items);
            ChangeUser(created, create.UserId);
            return Task.FromResult(Save(created));
        }

        var cart = FindForChange(shoppingCarts, command.Identifier.Id, command.Identifier.ETag, c => c.ETag, "Shopping cart");
        switch (command.Request)
        {
            case ShoppingCartChangeItemsRequest request:
                PriceItems(cart, request.Items);
                break;
            case ShoppingCartChangeCurrencyRequest request:
                cart.Currency = RequireCurrency(request.Currency);
                PriceItems(cart, cart.Items.Select(i => new ShoppingCartItemCreateRequest { Id = i.Id, Quantity = i.Quantity }).ToList());
                if (cart.Shipping?.Method != null)
                {
                    RepriceShippingMethod(cart.Shipping.Method, cart.Currency);
                }
                break;
            case ShoppingCartChangeUserIdRequest request:
                ChangeUser(cart, request.UserId);
                break;
            case ShoppingCartChangeCustomerRequest request:
                cart.Customer = new ShoppingCartCustomerModel { Name = request.Name, Email = request.Email, Phone = request.Phone };
                break;
            case ShoppingCartChangeShippingRequest request:
                cart.Shipping = new ShoppingCartShippingModel
                {
                    Addressee = request.Addressee,
                    Phone = request.Phone,
                    Address = request.Address,
                    Method = RequireShippingMethod(request.MethodId, cart.Currency, m => m.ForShoppingCart),
                };
                break;
            case ShoppingCartChangePaymentTokenErrorRequest request:
                cart.ProcessInfo ??= new ProcessInfoModel { Status = ProcessStatusEnum.Pending };
                cart.ProcessInfo.Error = request.Error;
                break;
            case ShoppingCartProcessRequest request:
                Process(cart, request);
                break;
            default:
                throw new NotSupportedException($"{typeof(TRequest).Name} is not a shopping cart command.");
        }

        return Task.FromResult(Save(cart));
    }

    private void Process(ShoppingCartModel cart, ShoppingCartProcessRequest request)
    {
        if (cart.ProcessInfo?.Status == ProcessStatusEnum.Success || cart.Items?.Any() != true || cart.Customer == null || cart.Shipping == null)
        {
            throw new InvalidOperationException("The shopping cart is not ready to be processed.");
        }

        try
        {
            Charge(cart.UserId, request.PaymentProfileId, request.PaymentToken, cart.Subtotal + cart.Shipping.Method.Price, cart.Currency);
        }
        catch (PaymentRequiredWithStrongCustomerAuthenticationException exception)
        {
            cart.ProcessInfo = PendingAuthentication(exception);
            Save(cart);
            throw;
        }

        cart.ProcessInfo = new ProcessInfoModel { Status = ProcessStatusEnum.Success };
    }

    /// <summary>
    /// Prices the items from the catalogue in the cart's currency.
    /// </summary>
    private void PriceItems(ShoppingCartModel cart, IEnumerable<ShoppingCartItemCreateRequest> items)
    {
        cart.Items = (items ?? Enumerable.Empty<ShoppingCartItemCreateRequest>()).Select(item =>
        {
            var product = RequireProduct(item.Id);
            var price = PriceIn(product.Prices, cart.Currency, product.Name);
            return new ShoppingCartItemModel
            {
                Id = product.Id,
                Name = product.Name,
                Quantity = item.Quantity,
                Price = price,
                Total = price * item.Quantity,
                HtmlImage = product.ToModel().Image.Html,
                ChargifyId = product.ComponentId,
            };
        }).ToList();
        cart.Subtotal = cart.Items.Sum(i => i.Total);
    }

    private void ChangeUser(ShoppingCartModel cart, string userId)
    {
        cart.UserId = userId;
        cart.UserEmail = FindUser(userId)?.Email;
    }

    private ShoppingCartModel Save(ShoppingCartModel cart)
    {
        cart.ETag = NewTag();
        shoppingCarts[cart.Id] = Copy(cart);
        return Copy(cart);
    }
}
