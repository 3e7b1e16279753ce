/*
 * Shows one product priced in the shopping cart's currency and adds it to the cart. LoadAsync
 * loads the cart first, because the product query takes the cart's currency, then fetches the
 * expanded product and raises DataChanged. The constructor subscribes to the cart service's
 * DataChanged and Dispose removes that subscription, so the owner must dispose the view model to
 * detach it from the cart service.
 */
using System;
using System.Threading.Tasks;
using Bratalor.Central.Cloud.Domain.PhysicalProduct.Models;
using Bratalor.Central.Cloud.Domain.PhysicalProduct.Queries;
using Bratalor.Central.Store.Domain.Common.Models;
using Bratalor.Central.Store.Domain.Checkouts;
using Bratalor.Central.WebClient.Domain.PhysicalProduct;
using SyroRix.CloudCore.Domain;

namespace Bratalor.Central.Store.Domain.Store
{
    #region Commands

    #endregion

    #region Models

    #endregion

    #region ViewModels

    public class ProductDetailPageViewModel : Common.BaseViewModel, IDisposable
    {
        private readonly IPhysicalProductWebClient physicalProductWebClient;
        public IShoppingCartService ShoppingCartService { get; }

        /// <summary>
        /// Sent unchanged to the cart service by AddToShoppingCart.
        /// </summary>
        public int Quantity { get; set; } = 1;

        public ProductDetailPageViewModel(
            IPhysicalProductWebClient physicalProductWebClient,
            IShoppingCartService shoppingCartService)
        {
            this.physicalProductWebClient = physicalProductWebClient;
            this.ShoppingCartService = shoppingCartService;
            this.ShoppingCartService.DataChanged += this.ShoppingCartService_DataChanged;

            this.IsLoading = true;
            this.Product = new PhysicalProductWithExpandedDetailsModel();
        }

        #region Properties

        public string? Id { get; private set; }

        public PhysicalProductWithExpandedDetailsModel Product { get; private set; }

        public CheckoutCartComponentViewModel? CheckoutCartComponentViewModel { get; set; }

        public CurrencySelectorComponentViewModel? CurrencySelectorComponentViewModel { get; set; }

        public bool IsSaving { get; private set; }
        public string? Currency { get; set; }
        #endregion

        #region Event Handlers

        #endregion

        #region Methods

        public async Task LoadAsync(string? id, string? userId)
        {
            // The id is checked by RequiredStringValidator before it is stored or used in the
            // query.
            RequiredStringValidator.Validate(id, nameof(id));
            this.Id = id;
            this.IsLoading = true;

            try
            {
                await this.ShoppingCartService.LoadAsync(userId);

                // Assigned exactly as the client returns it.
                this.Product = await this.physicalProductWebClient.HandleAsync(new PhysicalProductGetByIdWithExpandedDetailsFromCacheQuery { Id = this.Id, Currency = this.ShoppingCartService.ShoppingCart.Currency });
                this.DataChanged();
            }
            finally
            {
                this.IsLoading = false;
            }
        }

        /// <summary>
        /// Refetches the product only when Currency is non-empty and differs from the cart's
        /// currency, and first records the cart's currency so the next change compares against it.
        /// In every case it re-raises DataChanged. Because it is async void, the cart service does
        /// not wait for the refetch.
        /// </summary>
        private async void ShoppingCartService_DataChanged()
        {
            if (!string.IsNullOrEmpty(this.Currency) && this.ShoppingCartService.ShoppingCart.Currency != this.Currency)
            {
                this.Currency = this.ShoppingCartService.ShoppingCart.Currency;
                this.Product = await this.physicalProductWebClient.HandleAsync(new PhysicalProductGetByIdWithExpandedDetailsFromCacheQuery { Id = this.Id, Currency = this.ShoppingCartService.ShoppingCart.Currency });
            }

            this.DataChanged();
        }

        public void AddToShoppingCart()
        {
            // Copies only the physical product and its component from the expanded model into the
            // shape the cart service takes.
            var productWithDetails = new PhysicalProductWithDetailsModel()
            {
                PhysicalProduct = this.Product.PhysicalProduct,
                Component = this.Product.Component
            };
            this.ShoppingCartService.AddItem(productWithDetails, this.Quantity);
        }

        public void Dispose()
        {
            this.ShoppingCartService.DataChanged -= this.ShoppingCartService_DataChanged;
        }
        #endregion
    }

    #endregion
}
