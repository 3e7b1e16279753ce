/*
 * Builds the catalogue page. LoadAsync loads the shopping cart, the categories and the products
 * priced in the cart's currency, then drops categories that no product refers to. FilterProducts
 * narrows FilteredProducts to one category or restores the full list, and records the chosen
 * category. Products keeps the full list that filtering starts from.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Bratalor.Central.Cloud.Domain.Customer.Models;
using Bratalor.Central.Cloud.Domain.Customer.Queries;
using Bratalor.Central.Cloud.Domain.PhysicalProduct.Models;
using Bratalor.Central.Cloud.Domain.PhysicalProduct.Queries;
using Bratalor.Central.Cloud.Domain.PhysicalProductCategories.Models;
using Bratalor.Central.Cloud.Domain.PhysicalProductCategories.Queries;

using Bratalor.Central.Store.Domain.Common;
using Bratalor.Central.Store.Domain.Checkouts;
using Bratalor.Central.WebClient.Domain.PhysicalProduct;
using Bratalor.Central.WebClient.Domain.PhysicalProductCategories;

namespace Bratalor.Central.Store.Domain.Store
{
    #region Commands

    #endregion

    #region Models

    #endregion

    #region ViewModels

    public class ProductsPageViewModel : BaseViewModel
    {
        private readonly IPhysicalProductWebClient physicalProductWebClient;
        private readonly IPhysicalProductCategoriesWebClient physicalProductCategoriesWebClient;
        public IShoppingCartService ShoppingCartService { get; }

        public ProductsPageViewModel(
            IPhysicalProductWebClient physicalProductWebClient,
            IPhysicalProductCategoriesWebClient physicalProductCategoriesWebClient,
            IShoppingCartService shoppingCartService)
        {
            this.physicalProductWebClient = physicalProductWebClient;
            this.physicalProductCategoriesWebClient = physicalProductCategoriesWebClient;

            // Empty lists keep the collections non-null for a page that binds before LoadAsync
            // completes.
            this.Products = new List<PhysicalProductWithDetailsModel>();
            this.FilteredProducts = new List<PhysicalProductWithDetailsModel>();
            this.Categories = new List<PhysicalProductCategoryModel>();

            this.IsLoading = true;
            ShoppingCartService = shoppingCartService;
        }

        #region Properties

        public IEnumerable<PhysicalProductWithDetailsModel> Products { get; private set; }

        public IEnumerable<PhysicalProductWithDetailsModel> FilteredProducts { get; private set; }

        public IEnumerable<PhysicalProductCategoryModel> Categories { get; private set; }

        public string? SelectedCategoryId { get; private set; }

        public string Title = "Catalog";
        #endregion

        #region Methods

        public async Task LoadAsync(string? userId)
        {
            this.IsLoading = true;

            try
            {
                // The cart loads first because LoadProductsAsync reads its currency.
                await this.ShoppingCartService.LoadAsync(userId);

                var categories = await this.physicalProductCategoriesWebClient.HandleAsync(new PhysicalProductCategoriesGetFromCacheQuery { });
                this.Categories = categories.Categories ?? new List<PhysicalProductCategoryModel>();

                await this.LoadProductsAsync();

                // Must follow LoadProductsAsync, since the trim reads Products.
                this.FilterUnusedCategories();
            }
            finally
            {
                this.IsLoading = false;
            }
        }

        private void FilterUnusedCategories()
        {
            // Example: products tagged [a, b] and [b], with categories a, b and c, keep categories
            // a and b. Products with null CategoryIds add nothing. Both results are deferred LINQ
            // queries, so the membership test walks the distinct ids again for each category
            // whenever Categories is enumerated.
            var usedCategoryIds = this.Products.Where(p => p.PhysicalProduct.CategoryIds != null).SelectMany(p => p.PhysicalProduct.CategoryIds).Distinct();
            this.Categories = this.Categories.Where(c => usedCategoryIds.Contains(c.Id));
        }

        public async Task LoadProductsAsync()
        {
            var products = await this.physicalProductWebClient.HandleAsync(new PhysicalProductGetAllWithDetailsFromCacheQuery { Archived = false, Currency = this.ShoppingCartService.ShoppingCart.Currency, InternalOnly = false });
            // A null reply becomes an empty list. FilteredProducts restarts as a copy of all
            // products, so an earlier category filter no longer applies to it.
            this.Products = products ?? new List<PhysicalProductWithDetailsModel>();
            this.FilteredProducts = this.Products.ToList();
        }

        public void FilterProducts(string? categoryId)
        {
            this.SelectedCategoryId = categoryId;

            // A null id shows every product. Otherwise a product matches when its CategoryIds
            // holds the id exactly, and a product with no PhysicalProduct or no CategoryIds never
            // matches. Either way, ToList takes a snapshot.
            if (categoryId != null)
            {
                this.FilteredProducts = this.Products.Where(p => p.PhysicalProduct?.CategoryIds?.Contains(categoryId) == true).ToList();
            }
            else
            {
                this.FilteredProducts = this.Products.ToList();
            }
        }
        #endregion
    }

    #endregion

}
