/*
 * View model for the currency selector that relays the shared cart service's DataChanged event to
 * the base handler. Dispose must be called to detach that subscription.
 */
using System;
using Bratalor.Central.Store.Domain.Checkouts;

namespace Bratalor.Central.Store.Domain.Common.Models;

public class CurrencySelectorComponentViewModel : BaseViewModel, IDisposable
{
    public IShoppingCartService ShoppingCartService { get; }

    public CurrencySelectorComponentViewModel(IShoppingCartService shoppingCartService)
    {
        ShoppingCartService = shoppingCartService;
        ShoppingCartService.DataChanged += DataChanged;
    }

    public void Dispose() => ShoppingCartService.DataChanged -= DataChanged;
}
