/*
 * Drives the checkout contact information page. It loads the cart through the shared cart service,
 * prefills name, phone and email from it, checks email availability through the web client, and
 * saves the customer before moving to shipping. LoadAsync must run first, because it sets
 * ShoppingCartId, which the shipping link uses. Cart events reach the base view model's
 * DataChanged handler from construction until Dispose.
 */
using Bratalor.Central.Cloud.Domain.ShoppingCart.Queries;
using Bratalor.Central.Store.Domain.Common;
using System;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Threading.Tasks;
using Bratalor.Central.Store.Domain.Common.Validators;
using SyroRix.CloudCore.Domain;
using SyroRix.CloudCore.Domain.Exceptions;
using Bratalor.Central.WebClient.Domain.ShoppingCart;
using Bratalor.Central.Store.Domain.Common.Exceptions;
using Bratalor.Central.Cloud.Domain.Common.Models;
using Bratalor.Central.Cloud.Domain.ShoppingCart.Models;
using Bratalor.Central.Store.Domain.Common.Extensions;

namespace Bratalor.Central.Store.Domain.Checkouts
{
    public class CheckoutContactInformationPageViewModel : BaseViewModel, IDisposable
    {
        private readonly IShoppingCartWebClient shoppingCartWebClient;
        /// <summary>
        /// Nothing in this class sets this flag. SaveAsync only reads it, and its default of true
        /// lets a save through unless some caller marks the number invalid.
        /// </summary>
        public bool IsValidPhoneNumber { get; set; } = true;
        public bool IsValidOrEmptyPhoneNumber { get; set; } = true;

        public CheckoutContactInformationPageViewModel(
            IShoppingCartWebClient shoppingCartWebClient,
            IShoppingCartService shoppingCartService)
        {
            this.shoppingCartWebClient = shoppingCartWebClient;

            ShoppingCartService = shoppingCartService;
            ShoppingCartService.DataChanged += DataChanged;

            IsLoading = true;
            IsEmailAvailable = true;
            IsCheckingEmailAvailablity = false;
        }

        public IShoppingCartService ShoppingCartService { get; }

        public bool IsCheckingEmailAvailablity { get; set; }
        public bool IsEmailAvailable { get; private set; }
        public string ShoppingCartId { get; private set; }

        [FieldRequired]
        [EmailAddress]
        public string Email { get; set; }

        [FieldRequired]
        public string FirstName { get; set; }

        [FieldRequired]
        public string LastName { get; set; }

        [FieldRequired]
        public string Phone { get; set; }

        public async Task LoadAsync(string id, string userId)
        {
            RequiredStringValidator.Validate(id, nameof(id));

            IsLoading = true;

            try
            {
                ShoppingCartId = id;
                await ShoppingCartService.LoadAsync(id, userId);
                // Throws NavigationException for a processed or empty cart. The catch below turns
                // that into a redirect, and the form fields are left unfilled.
                PreValidateShoppingCartState();

                if (ShoppingCartService.ShoppingCart.Customer != null)
                {
                    Phone = ShoppingCartService.ShoppingCart.Customer.Phone;
                    FirstName = ShoppingCartService.ShoppingCart.Customer.Name?.FirstName;
                    LastName = ShoppingCartService.ShoppingCart.Customer.Name?.LastName;
                }
                // The signed-in user's email wins over the customer's stored email. With no
                // customer, the name and phone fields keep whatever values they already had.
                Email = ShoppingCartService.ShoppingCart.UserEmail
                        ?? ShoppingCartService.ShoppingCart.Customer?.Email;

            }
            catch (NavigationException ex)
            {
                Navigate(ex.Uri);
            }
            finally
            {
                // Runs on success, on redirect and when any other exception propagates, so the
                // loading flag always clears.
                IsLoading = false;
            }
        }

        private void PreValidateShoppingCartState()
        {
            // A processed cart goes to its success page, and a cart with null or no items goes to
            // the error page. The processed check comes first, so a processed cart never reaches
            // the error page.
            if (ShoppingCartService.ShoppingCart.ProcessInfo?.Status == ProcessStatusEnum.Processed)
            {
                throw new NavigationException($"/checkouts/{ShoppingCartService.ShoppingCart.Id}/success");
            }

            if (ShoppingCartService.ShoppingCart.Items?.Any() != true)
            {
                throw new NavigationException("/error?message=Invalid shopping cart");
            }
        }

        public async Task CheckEmailAvailableAsync()
        {
            // An empty or malformed address sends no request and leaves IsEmailAvailable as it
            // was.
            if (string.IsNullOrEmpty(Email) || !Email.IsValidEmail())
            {
                return;
            }

            IsCheckingEmailAvailablity = true;
            try
            {
                var result = await shoppingCartWebClient.HandleAsync(new ShoppingCartGetEmailAvailableQuery() { Email = Email });
                IsEmailAvailable = result.Available;
            }
            finally
            {
                IsCheckingEmailAvailablity = false;
            }
        }

        public async Task SaveAsync()
        {
            // An empty phone passes this check, so only a non-empty phone marked invalid blocks
            // the save.
            if (!string.IsNullOrEmpty(Phone) && !IsValidPhoneNumber)
            {
                IsValidOrEmptyPhoneNumber = false;
                return;
            }

            IsValidOrEmptyPhoneNumber = true;

            try
            {
                var name = new PersonNameModel()
                {
                    FirstName = FirstName,
                    LastName = LastName
                };

                // The shipping navigation runs only after this call returns. An optimistic
                // concurrency conflict instead shows the base view model's message and keeps the
                // user on the page.
                await ShoppingCartService.ChangeCustomerAsync(name, Email, Phone);

                Navigate($"/checkouts/{ShoppingCartId}/shipping");
            }
            catch (OptimisticConcurrencyException ocex)
            {
                ShowOptimisticConcurrencyMessage(ocex);
            }
        }

        public void Dispose()
        {
            // Must be called to remove the constructor's subscription; otherwise the service keeps
            // this instance reachable.
            ShoppingCartService.DataChanged -= DataChanged;
        }
    }
}
