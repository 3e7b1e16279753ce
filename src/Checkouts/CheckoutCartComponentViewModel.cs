/*
 * Backs the cart component's checkout step. It relays the shared cart service's DataChanged event
 * to the base view model's handler. On checkout it saves the cart items and only then moves to the
 * contact information page, so a concurrency conflict shows a message and the user stays put.
 */
using System;
using System.Threading.Tasks;
using SyroRix.CloudCore.Domain.Exceptions;
using Bratalor.Central.Store.Domain.Common;

namespace Bratalor.Central.Store.Domain.Checkouts
{
    public class CheckoutCartComponentViewModel : BaseViewModel, IDisposable
    {
        public IShoppingCartService ShoppingCartService { get; }

        public CheckoutCartComponentViewModel(IShoppingCartService shoppingCartService)
        {
            ShoppingCartService = shoppingCartService;
            ShoppingCartService.DataChanged += DataChanged;
        }

        /// <summary>
        /// Detaches the handler added in the constructor, so the service stops holding a reference
        /// to this instance.
        /// </summary>
        public void Dispose() => ShoppingCartService.DataChanged -= DataChanged;

        public async Task CheckoutAsync()
        {
            try
            {
                await ShoppingCartService.SaveItemsAsync();
                Navigate($"/checkouts/{ShoppingCartService.ShoppingCart.Id}/contactinfo");
            }
            catch (OptimisticConcurrencyException ocex)
            {
                ShowOptimisticConcurrencyMessage(ocex);
            }
        }
    }
}
