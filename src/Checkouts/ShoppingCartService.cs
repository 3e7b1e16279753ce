/*
 * Holds one shopping cart in memory for the store UI and keeps it in step with a remote cart
 * client, using local storage for the cart id and the chosen currency. LoadAsync must run first:
 * it fetches currencies, loads the stored cart or a blank one, reconciles the user id, picks a
 * currency and sets the loaded flag that the currency, save, customer and shipping methods
 * require. AddItem and RemoveItem edit items and totals only locally, and SaveItemsAsync sends
 * them. Most public methods set IsBusy and raise DataChanged around their work, and commands on an
 * existing cart send its id and ETag and replace ShoppingCart with the returned model.
 */
using Bratalor.Central.Cloud.Domain.PhysicalProduct.Models;
using Bratalor.Central.Cloud.Domain.ShoppingCart.Commands;
using Bratalor.Central.Cloud.Domain.ShoppingCart.Commands.Requests;
using Bratalor.Central.Cloud.Domain.ShoppingCart.Models;
using Bratalor.Central.Cloud.Domain.ShoppingCart.Queries;
using Bratalor.Central.Cloud.Domain.Common.Models;
using Bratalor.Central.Cloud.Domain.Currency.Models;
using Bratalor.Central.Cloud.Domain.Currency.Queries;
using Bratalor.Central.Store.Domain.Common.LocalStorage;
using Bratalor.Central.WebClient.Domain.Currency;
using Bratalor.Central.WebClient.Domain.ShoppingCart;
using SyroRix.CloudCore.Domain;
using SyroRix.CloudCore.Domain.Exceptions;
using Bratalor.Address.Domain.Common.Models;

namespace Bratalor.Central.Store.Domain.Checkouts;

public class ShoppingCartService : IShoppingCartService
{
    private readonly IShoppingCartWebClient shoppingCartWebClient;
    private readonly ICurrencyWebClient currencyWebClient;
    private readonly IShoppingCartLocalStorageRepository shoppingCartLocalStorageRepository;
    /// <summary>
    /// Set at the end of a successful LoadAsync, which then becomes a no-op. ResetAsync clears it,
    /// and so does a concurrency conflict while changing the user id.
    /// </summary>
    private bool loaded;
    /// <summary>
    /// Hash of the item ids and quantities as last loaded or saved, null for an empty list.
    /// SaveItemsAsync compares against it to skip unchanged saves.
    /// </summary>
    private string? itemsHash;

    public ShoppingCartService(
        IShoppingCartWebClient shoppingCartWebClient,
        ICurrencyWebClient currencyWebClient,
        IShoppingCartLocalStorageRepository shoppingCartLocalStorageRepository)
    {
        this.shoppingCartWebClient = shoppingCartWebClient;
        this.currencyWebClient = currencyWebClient;
        this.shoppingCartLocalStorageRepository = shoppingCartLocalStorageRepository;
        Currencies = new List<CurrencyModel>();
        // Starts with a blank cart whose Items list is non-null, so bindings can enumerate it
        // before LoadAsync.
        this.ShoppingCart = NormalizeShoppingCartForDataBinding(new ShoppingCartModel());
        IsBusy = false;
        loaded = false;
        itemsHash = null;
    }

    public ShoppingCartModel ShoppingCart { get; set; }
    public bool IsBusy { get; set; }
    public IEnumerable<CurrencyModel>? Currencies { get; set; }
    public event Action? DataChanged;

    public async Task LoadAsync(string? shoppingCartId, string? userId)
    {

        if (!string.IsNullOrEmpty(shoppingCartId))
        {
            var savedShoppingCartId = await this.shoppingCartLocalStorageRepository.GetIdAsync();
            // A different cart id wipes the current state and stores the new id, so the load below
            // fetches that cart. A matching or empty id leaves everything as it is.
            if (savedShoppingCartId != shoppingCartId)
            {
                await this.ResetAsync();
                await this.shoppingCartLocalStorageRepository.SetIdAsync(shoppingCartId);
            }
        }

        await this.LoadAsync(userId);
    }

    public async Task LoadAsync(string? userId)
    {
        // Repeated loads do not refetch; ResetAsync or a concurrency conflict clears the flag so
        // the next call reloads.
        if (this.loaded)
            return;

        var queryRequest = new CurrencyGetAllFromCacheQuery();
        var currencies = await currencyWebClient.HandleAsync(queryRequest);
        // A null result becomes an empty list, so later Any and All calls work on an empty
        // sequence.
        Currencies = currencies ?? new List<CurrencyModel>();
        await LoadShoppingCartAsync();
        // Must follow the cart load, since it compares the loaded cart's UserId and uses its id
        // and ETag.
        await ChangeUserIdAsync(userId);

        // Only a cart without a currency, such as a new blank one, gets the default.
        if (ShoppingCart.Currency is null)
        {
            ShoppingCart.Currency = await GetDefaultCurrencyAsync();
        }

        // Reached only if every step above succeeded; an exception leaves loaded false so the next
        // call retries.
        loaded = true;
        DataChanged?.Invoke();

    }

    /// <summary>
    /// Order of preference: the currency stored locally, then the one entry flagged Default, then
    /// the first listed, then "USD". For example, with nothing stored and currencies EUR and GBP
    /// where GBP is Default, the result is GBP. More than one Default entry makes SingleOrDefault
    /// throw.
    /// </summary>
    private async Task<string> GetDefaultCurrencyAsync()
    {
        var currency = await this.shoppingCartLocalStorageRepository.GetCurrencyAsync();
        if (currency is not null)
            return currency;

        if (this.Currencies is not null && this.Currencies.Any())
        {
            currency = this.Currencies.SingleOrDefault(c => c.Default)?.Id;
            if (currency is not null)
                return currency;

            return this.Currencies.First().Id;
        }

        return "USD";
    }

    public async Task LoadShoppingCartAsync()
    {

        var id = await this.shoppingCartLocalStorageRepository.GetIdAsync();
        if(id is not null)
        {
            var queryRequest = new ShoppingCartGetByIdQuery { Id = id };
            var shoppingCart = await shoppingCartWebClient.HandleAsync(queryRequest);
            ShoppingCart = NormalizeShoppingCartForDataBinding(shoppingCart!);
        } else
        {
            ShoppingCart = NormalizeShoppingCartForDataBinding(new ShoppingCartModel());
        }

        // Sets the baseline so an unedited loaded cart is not resent by SaveItemsAsync.
        this.itemsHash = CalcuateItemsHash(ShoppingCart.Items);
    }

    /// <summary>
    /// Mutates and returns the same instance, giving it an empty Items list when it has none so
    /// item methods and bindings can enumerate it.
    /// </summary>
    private static ShoppingCartModel NormalizeShoppingCartForDataBinding(ShoppingCartModel shoppingCart)
    {
        if(shoppingCart.Items is null)
        {
            shoppingCart.Items = new List<ShoppingCartItemModel>();
        }
        return shoppingCart;
    }

    public async Task ChangeCurrencyAsync(string? currency)
    {
        // The busy check comes before validation. Once IsBusy is set, the finally block clears it
        // even on a validation error or the early return.
        if (IsBusy)
            throw new InvalidOperationException("Cannot change currency while busy");

        IsBusy = true;
        DataChanged?.Invoke();

        try
        {
            RequiredStringValidator.Validate(currency, nameof(currency));

            if (!this.loaded)
                throw new InvalidOperationException("Cannot change currency before the shopping cart is loaded.");
            // Choosing the current currency returns early, though the finally block still raises
            // DataChanged.
            if (ShoppingCart.Currency == currency)
                return;

            if (this.Currencies.All(c => c.Id != currency))
                throw new InvalidOperationException("Invalid currency");

            // A cart not yet created on the server changes only locally; SaveItemsAsync sends this
            // currency when it creates the cart.
            if (ShoppingCart.Id is null)
            {
                ShoppingCart.Currency = currency;
            }
            else
            {
                var request = new ShoppingCartChangeCurrencyRequest { Currency = currency };
                var cmd = new ShoppingCartCommand<ShoppingCartChangeCurrencyRequest>(new ShoppingCartIdentifier(ShoppingCart.Id, ShoppingCart.ETag), request);
                var shoppingCart = await shoppingCartWebClient.HandleAsync(cmd);
                ShoppingCart = NormalizeShoppingCartForDataBinding(shoppingCart);
            }

            // Stored so that GetDefaultCurrencyAsync prefers it on the next load, even after
            // ResetAsync.
            await this.shoppingCartLocalStorageRepository.SetCurrencyAsync(this.ShoppingCart.Currency);

        }
        finally
        {
            IsBusy = false;
            DataChanged?.Invoke();
        }
    }

    public void AddItem(PhysicalProductWithDetailsModel product, int quantity)
    {
        if (IsBusy)
            throw new InvalidOperationException("Cannot add item while busy.");

        IsBusy = true;
        DataChanged?.Invoke();

        try
        {
            // Thrown inside the try, so IsBusy is still reset.
            if (quantity <= 0)
                throw new ArgumentOutOfRangeException(nameof(quantity));

            // Lines are merged by product id. For example, a line with quantity 2 plus an add of 3
            // becomes 5. SingleOrDefault relies on ids staying unique, which this merge keeps.
            var existingItem = this.ShoppingCart.Items.SingleOrDefault(i => i.Id == product.PhysicalProduct.Id);
            if (existingItem != null)
            {
                existingItem.Quantity += quantity;
            }
            else
            {
                // A missing component price becomes 0 through GetValueOrDefault.
                existingItem = new ShoppingCartItemModel
                {
                    Id = product.PhysicalProduct.Id,
                    Quantity = quantity,
                    HtmlImage = product.PhysicalProduct.Image?.Html,
                    Name = product.Component.Name,
                    Price = product.Component.Price.GetValueOrDefault(),
                    ChargifyId = product.Component.Id,
                };

                // Replaces Items with a copy holding the new line instead of adding to the
                // existing list.
                var newItems = new List<ShoppingCartItemModel>(this.ShoppingCart.Items);
                newItems.Add(existingItem);
                ShoppingCart.Items = newItems;
            }

            // Nothing reaches the server here; SaveItemsAsync sends the items.
            UpdateItemTotalsWithOutBusyCheck();
        }
        finally
        {
            IsBusy = false;
            DataChanged?.Invoke();
        }
    }

    /// <summary>
    /// Totals are only local: Total = Price × Quantity, e.g. 3 × 4.50 gives 13.50, and Subtotal
    /// sums them, so an empty cart has a Subtotal of 0.
    /// </summary>
    private void UpdateItemTotalsWithOutBusyCheck()
    {
        // Busy check less because we use this method in CartService methods.

        if(ShoppingCart.Items is null)
        {
            return;
        }

        foreach (var item in ShoppingCart.Items)
        {
            item!.Total = item.Price * item.Quantity;
        }
        this.ShoppingCart.Subtotal = ShoppingCart.Items.Sum(i => i.Total);
    }

    public void RemoveItem(string productId)
    {
        var existingItem = this.ShoppingCart.Items?.SingleOrDefault(i => i.Id == productId);
        // The lookup runs before the busy check, so an unknown id throws without setting IsBusy or
        // raising DataChanged.
        if (existingItem == null)
            throw new ObjectNotFoundException($"Item {productId} not found.");

        if (IsBusy)
            throw new InvalidOperationException("Cannot remove item while busy.");

        IsBusy = true;
        DataChanged?.Invoke();

        try
        {
            // Keeps every line whose id differs, in a new list.
            ShoppingCart.Items = ShoppingCart.Items.Where(i => i.Id != productId).ToList();

            UpdateItemTotalsWithOutBusyCheck();
        }
        finally
        {
            IsBusy = false;
            DataChanged?.Invoke();
        }
    }

    /// <summary>
    /// Adds the busy guard and DataChanged events around the local recomputation, for quantities
    /// changed directly on the items.
    /// </summary>
    public void UpdateItemTotals()
    {
        if (IsBusy)
            throw new InvalidOperationException("Cannot update item totals while busy.");

        IsBusy = true;
        DataChanged?.Invoke();

        try
        {
            UpdateItemTotalsWithOutBusyCheck();
        }
        finally
        {
            IsBusy = false;
            DataChanged?.Invoke();
        }
    }

    public async Task SaveItemsAsync()
    {
        if (IsBusy)
            throw new InvalidOperationException("Cannot change currency while busy");

        IsBusy = true;
        DataChanged?.Invoke();

        try
        {
            if (!this.loaded)
                throw new InvalidOperationException("Cannot change save the shopping cart before it is loaded.");

            var theShoppingCart = default(ShoppingCartModel);
            // A cart without an id is created with its items, currency and user id. Its new id is
            // stored locally so later loads fetch it.
            if (ShoppingCart.Id == null)
            {
                // Lines with a quantity of 0 or less are left out of both create and change
                // requests.
                var request = new ShoppingCartCreateRequest
                {
                    Items = ShoppingCart.Items!.Where(i => i.Quantity > 0).Select(i => new ShoppingCartItemCreateRequest() {Id = i.Id, Quantity = i.Quantity}).ToList(),
                    Currency = ShoppingCart.Currency!,
                    UserId = ShoppingCart.UserId,
                };
                var cmd = new ShoppingCartCommand<ShoppingCartCreateRequest>(new ShoppingCartIdentifier(), request);
                theShoppingCart = await shoppingCartWebClient.HandleAsync(cmd);

                await this.shoppingCartLocalStorageRepository.SetIdAsync(theShoppingCart!.Id);
            }
            else
            {
                // Unchanged items skip the server call; the finally block still clears IsBusy.
                if(CalcuateItemsHash(ShoppingCart.Items) == this.itemsHash)
                    return;

                var request = new ShoppingCartChangeItemsRequest
                {
                    Items = ShoppingCart.Items!.Where(i => i.Quantity > 0).Select(i => new ShoppingCartItemCreateRequest() { Id = i.Id, Quantity = i.Quantity }).ToList()
                };
                var cmd = new ShoppingCartCommand<ShoppingCartChangeItemsRequest>(new ShoppingCartIdentifier(ShoppingCart.Id, ShoppingCart.ETag), request);
                theShoppingCart = await shoppingCartWebClient.HandleAsync(cmd);
            }

            ShoppingCart = NormalizeShoppingCartForDataBinding(theShoppingCart!);
            // The server's cart replaces the local one and becomes the new baseline for the next
            // comparison.
            this.itemsHash = CalcuateItemsHash(ShoppingCart.Items);
        }
        finally
        {
            IsBusy = false;
            DataChanged?.Invoke();
        }
    }

    public async Task ChangeCustomerAsync(PersonNameModel name, string email, string phone)
    {
        if (IsBusy)
            throw new InvalidOperationException("Cannot change customer while busy");

        IsBusy = true;
        DataChanged?.Invoke();

        try
        {
            if (!this.loaded)
                throw new InvalidOperationException("Cannot change save the shopping cart before it is loaded.");

            // Only the first and last name are copied from the given name.
            var request = new ShoppingCartChangeCustomerRequest
            {
                Name = new PersonNameSummaryModel
                {
                    FirstName = name.FirstName,
                    LastName = name.LastName
                },
                Email = email,
                Phone = phone,
            };
            var cmd = new ShoppingCartCommand<ShoppingCartChangeCustomerRequest>(new ShoppingCartIdentifier(ShoppingCart.Id, ShoppingCart.ETag), request);
            var shoppingCart = await shoppingCartWebClient.HandleAsync(cmd);
            ShoppingCart = NormalizeShoppingCartForDataBinding(shoppingCart);
        }
        finally
        {
            IsBusy = false;
            DataChanged?.Invoke();
        }
    }

    public async Task ChangeShippingAsync(string? addressee, StreetAddressModel address, string phone, string shippingMethodId)
    {
        if (IsBusy)
            throw new InvalidOperationException("Cannot change customer while busy");

        IsBusy = true;
        DataChanged?.Invoke();

        try
        {
            if (!this.loaded)
                throw new InvalidOperationException("Cannot change save the shopping cart before it is loaded.");

            // The given address object is sent as is, together with method, addressee and phone.
            var request = new ShoppingCartChangeShippingRequest
            {
                MethodId = shippingMethodId,
                Address = address,
                Addressee = addressee,
                Phone = phone
            };
            var cmd = new ShoppingCartCommand<ShoppingCartChangeShippingRequest>(new ShoppingCartIdentifier(ShoppingCart.Id, ShoppingCart.ETag), request);
            var shoppingCart = await shoppingCartWebClient.HandleAsync(cmd);
            ShoppingCart = NormalizeShoppingCartForDataBinding(shoppingCart);
        }
        finally
        {
            IsBusy = false;
            DataChanged?.Invoke();
        }
    }

    /// <summary>
    /// Skipped when both ids are empty or equal by ordinal comparison, or when the cart is
    /// completed or aborted. A cart with user "u1" and a null userId still proceeds and clears the
    /// user.
    /// </summary>
    private async Task ChangeUserIdAsync(string? userId)
    {
        if (string.IsNullOrEmpty(this.ShoppingCart.UserId) && string.IsNullOrEmpty(userId))
            return;

        if (!string.IsNullOrEmpty(this.ShoppingCart.UserId) && this.ShoppingCart.UserId.Equals(userId))
            return;

        if (this.ShoppingCart.ProcessInfo is not null)
        {
            if (this.ShoppingCart.ProcessInfo.Status == ProcessStatusEnum.Completed
                || this.ShoppingCart.ProcessInfo.Status == ProcessStatusEnum.Aborted)
                return;
        }

        // A saved cart is changed on the server. An unsaved one only changes locally, and
        // SaveItemsAsync sends the user id on create.
        if (this.ShoppingCart.Id is not null)
        {
            // save to backEnd
            try
            {
                var request = new ShoppingCartChangeUserIdRequest { UserId = userId };
                var cmd = new ShoppingCartCommand<ShoppingCartChangeUserIdRequest>(new ShoppingCartIdentifier(ShoppingCart.Id, ShoppingCart.ETag), request);
                var theShoppingCart = await shoppingCartWebClient.HandleAsync(cmd);
                ShoppingCart = NormalizeShoppingCartForDataBinding(theShoppingCart!);
            }
            catch (OptimisticConcurrencyException)
            {
                // On a conflict the whole load reruns, fetching the latest ETag and retrying the
                // change. The outer LoadAsync then finishes too, so DataChanged fires twice.
                this.loaded = false;
                await this.LoadAsync(userId);
            }
        }
        else
        {
            this.ShoppingCart.UserId = userId;
        }
    }

    /// <summary>
    /// Null for null or empty items. Sorting by id makes order irrelevant: lines B×1 and A×2 in
    /// either order give "A:2,B:1". The string hash is randomized per process, so the value is only
    /// compared in memory and never stored.
    /// </summary>
    private static string? CalcuateItemsHash(IEnumerable<ShoppingCartItemModel>? items)
    {
        if (items is null || !items.Any())
            return null;

        var hashes = items.OrderBy(i => i.Id).Select(i => $"{i.Id}:{i.Quantity}").ToList();
        return string.GetHashCode(string.Join(",", hashes)).ToString();
    }

    /// <summary>
    /// Clears the loaded flag, the stored id and the in-memory cart, but keeps the stored currency
    /// and raises no DataChanged. itemsHash is recomputed by the next load.
    /// </summary>
    public async Task ResetAsync()
    {
        this.loaded = false;
        await this.shoppingCartLocalStorageRepository.SetIdAsync(null);
        this.ShoppingCart = NormalizeShoppingCartForDataBinding(new ShoppingCartModel());
    }
}
