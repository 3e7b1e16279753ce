/*
 * Loads a cart by id for the checkout success page, then resets the shopping cart service. The
 * query result replaces ShoppingCart, and an empty model is used when none is returned. The reset
 * runs in the finally block, so it happens even if the query throws.
 */
namespace Bratalor.Central.Store.Domain.Checkouts;

using Bratalor.Central.Cloud.Domain.ShoppingCart.Models;
using Bratalor.Central.Cloud.Domain.ShoppingCart.Queries;
using Bratalor.Central.Store.Domain.Common;
using Bratalor.Central.WebClient.Domain.ShoppingCart;
using SyroRix.CloudCore.Domain;

public class CheckoutSuccessPageViewModel : BaseViewModel
{
    private readonly IShoppingCartWebClient shoppingCartWebClient;

    public CheckoutSuccessPageViewModel(IShoppingCartWebClient shoppingCartWebClient, IShoppingCartService shoppingCartService)
    {
        this.shoppingCartWebClient = shoppingCartWebClient;

        this.ShoppingCartService = shoppingCartService;

        this.ShoppingCart = new ShoppingCartModel();

        this.IsLoading = true;
    }

    public IShoppingCartService ShoppingCartService { get; }

    public ShoppingCartModel ShoppingCart { get; private set; }

    public string ShoppingCartId { get; private set; }

    public async Task LoadAsync(string id)
    {
        // Assigned before validation, so it keeps the given id even when validation throws.
        this.ShoppingCartId = id;
        RequiredStringValidator.Validate(id, "id");

        this.IsLoading = true;

        try
        {
            var shoppingCart = await this.shoppingCartWebClient.HandleAsync(new ShoppingCartGetByIdQuery
            {
                Id = id
            });

            this.ShoppingCart = shoppingCart ?? new ShoppingCartModel();
        }
        finally
        {
            this.IsLoading = false;

            // Awaited after IsLoading is cleared; if the reset throws, that exception replaces any
            // exception from the query.
            await this.ShoppingCartService.ResetAsync();
        }
    }
}
