/*
 * Runs the payment step of checkout. LoadAsync loads a cart through the shared cart service,
 * redirects when the cart is not ready for payment, and prefills the name and address fields. The
 * cart is then submitted for processing with either a saved payment profile id or a new card
 * token. LoadAsync must run first, because it sets ShoppingCartId and Countries, which the later
 * methods read. The service's ShoppingCart is shared state: each command replaces it with the
 * returned cart, whose ETag goes out with the next command. After a strong customer authentication
 * redirect, ValidatePaymentProcessAndNavigate reloads the cart and polls briefly for success.
 */
using Microsoft.VisualStudio.Threading;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Bratalor.Address.Domain.Country.Models;
using Bratalor.Address.Domain.Subdivision.Models;
using Bratalor.Central.Cloud.Domain.Common.Models;
using Bratalor.Central.Cloud.Domain.PaymentProfile.Models;
using Bratalor.Central.Cloud.Domain.PaymentProfile.Queries;
using Bratalor.Central.Cloud.Domain.ShoppingCart.Commands;
using Bratalor.Central.Cloud.Domain.ShoppingCart.Commands.Requests;
using Bratalor.Central.Cloud.Domain.ShoppingCart.Models;
using Bratalor.Central.Store.Domain.Common;
using Bratalor.Central.Store.Domain.Common.Exceptions;
using Bratalor.Central.Store.Domain.Common.Models;
using Bratalor.Central.WebClient.Domain.PaymentProfile;
using Bratalor.Central.WebClient.Domain.ShoppingCart;
using Bratalor.Chargify.Domain.Common.Exceptions;
using SyroRix.CloudCore;
using SyroRix.CloudCore.Domain;
using SyroRix.CloudCore.Domain.Exceptions;

namespace Bratalor.Central.Store.Domain.Checkouts
{
    public class CheckoutPaymentPageViewModel : BaseViewModel
    {
        private readonly IAddressService addressQueryHandler;
        private readonly PaymentGatewayHelper paymentGatewayHelper;
        private readonly IShoppingCartWebClient shoppingCartWebClient;
        private readonly IPaymentProfileWebClient paymentProfileWebClient;
        public CheckoutPaymentPageViewModel(IShoppingCartWebClient shoppingCartWebClient,
            IPaymentProfileWebClient paymentProfileWebClient,
            IShoppingCartService shoppingCartService,
            IAddressService addressQueryHandler,
            PaymentGatewayHelper paymentGatewayHelper)
        {
            this.shoppingCartWebClient = shoppingCartWebClient;
            this.paymentProfileWebClient = paymentProfileWebClient;
            this.addressQueryHandler = addressQueryHandler;
            this.paymentGatewayHelper = paymentGatewayHelper;
            ShoppingCartService = shoppingCartService;
            // Forwards every DataChanged raised by the cart service to this view model's own
            // DataChanged handler, so cart reloads elsewhere refresh this page's state.
            ShoppingCartService.DataChanged += DataChanged;

            Countries = new List<CountryModel>();
            Subdivisions = new List<SubdivisionModel>();
            // Starts true, so the page is in a loading state until the finally block in LoadAsync
            // clears it.
            IsLoading = true;
            IsSubdivisionsLoading = false;
            // New card entry is the default selection; SetExistingCardForPayment switches away
            // from it and SetNewCardForPayment switches back.
            IsNewPaymentMethodSelected = true;
        }

        public IShoppingCartService ShoppingCartService { get; }

        public IEnumerable<PaymentProfileModel> PaymentProfiles { get; set; }

        /// <summary>
        /// Only LoadAsync sets this, copying it from the loaded cart; every command and success
        /// path in this class builds on it, so those methods need LoadAsync to have run.
        /// </summary>
        public string ShoppingCartId { get; private set; }
        
        /// <summary>
        /// Sent as PaymentToken by ProcessPaymentAsync; SetExistingCardForPayment nulls it, but
        /// SetNewCardForPayment leaves it unchanged.
        /// </summary>
        public string ChargifyToken { get; set; }

        public string PaymentProfileId { get; set; }

        public string FirstName { get; set; }

        public string LastName { get; set; }

        public string Line1 { get; set; }

        public string Line2 { get; set; }

        public string City { get; set; }

        public string CountryId { get; set; }

        public string SubdivisionId { get; set; }

        public string PostalCode { get; set; }

        public bool IsSubdivisionsLoading { get; private set; }

        public bool IsNewPaymentMethodSelected { get; set; }

        /// <summary>
        /// Prefix of the redirect_url built after a strong customer authentication failure; when
        /// empty, that URL starts at /checkouts.
        /// </summary>
        public string BaseUrl { get; set; }

        public IEnumerable<CountryModel> Countries
        {
            get;
            private set;

        }

        public IEnumerable<SubdivisionModel> Subdivisions { get; private set; }

        public bool IsSaving { get; set; }

        public async Task LoadAsync(string id, string userId)
        {
            // Runs before the try block, so a rejected id reaches the caller instead of becoming a
            // redirect, and IsLoading is not touched.
            RequiredStringValidator.Validate(id, nameof(id));
            IsLoading = true;
            try
            {
                await ShoppingCartService.LoadAsync(id, userId);
                ShoppingCartId = ShoppingCartService.ShoppingCart.Id;
                // Runs before any field is filled. A failing check throws NavigationException, and
                // the catch below redirects without loading countries or subdivisions.
                PreValidateShoppingCartState();
                FirstName = ShoppingCartService.ShoppingCart.Customer?.Name?.FirstName ?? "";
                LastName = ShoppingCartService.ShoppingCart.Customer?.Name?.LastName ?? "";
                Countries = await addressQueryHandler.GetAllCountriesAsync();
                // Besides loading the list, this sets CountryId to "US" and clears SubdivisionId,
                // which makes US the default billing country.
                await LoadSubdivisionsForCountryAsync("US");
                // With no handler attached, the null-conditional yields null, so the already
                // completed task is awaited instead.
                await (VerifyCreditCardIFrameLoaded?.InvokeAsync(this, EventArgs.Empty) ?? Task.CompletedTask);
            }
            catch (NavigationException ex)
            {
                // Only navigation exceptions are caught; any other failure propagates to the
                // caller after the finally block resets IsLoading.
                Navigate(ex.Uri);
            }
            finally
            {
                IsLoading = false;
            }
        }

        public string DefaultGatewayHandle(string currency)
        {
            return paymentGatewayHelper.GetDefaultGatewayHandle(currency);
        }

        public async Task LoadPaymentProfilesAsync(string id)
        {
            // The id is a customer id, not the cart id; Paged = false asks for all profiles in a
            // single result.
            var queryResult = await paymentProfileWebClient.HandleAsync(new PaymentProfileGetAllQuery() { CustomerId = id, Paged = false });
            PaymentProfiles = queryResult.Items;
        }

        /// <summary>
        /// Checks run in order and the first match wins. A successfully processed cart goes to the
        /// success page even if later checks would fail. For example, a cart with items but a null
        /// Customer and a null Shipping goes to contactinfo, not shipping.
        /// </summary>
        private void PreValidateShoppingCartState()
        {
            if (ShoppingCartService.ShoppingCart.ProcessInfo?.Status == ProcessStatusEnum.Success)
            {
                throw new NavigationException($"/checkouts/{ShoppingCartService.ShoppingCart.Id}/success");
            }
            // A null Items makes the expression null, and null != true, so a missing list is
            // treated like an empty one.
            if (ShoppingCartService.ShoppingCart.Items?.Any() != true)
            {
                throw new NavigationException("/products");
            }
            if (ShoppingCartService.ShoppingCart.Customer == null)
            {
                throw new NavigationException($"/checkouts/{ShoppingCartService.ShoppingCart.Id}/contactinfo");
            }
            if (ShoppingCartService.ShoppingCart.Shipping == null)
            {
                throw new NavigationException($"/checkouts/{ShoppingCartService.ShoppingCart.Id}/shipping");
            }
        }

        public async Task CopyShippingAddressAsync(string IsChecked)
        {
            // Null or empty means unchecked. Otherwise bool.Parse accepts "true" or "false" in any
            // letter case, and any other text throws FormatException.
            if (!string.IsNullOrEmpty(IsChecked) && bool.Parse(IsChecked))
            {
                Line1 = ShoppingCartService.ShoppingCart.Shipping.Address.Line1;
                Line2 = ShoppingCartService.ShoppingCart.Shipping.Address.Line2;
                City = ShoppingCartService.ShoppingCart.Shipping.Address.City;
                // The shipping address holds the country by name; the lookup matches it exactly
                // against Countries and gives null when nothing matches.
                CountryId = GetCountryId(ShoppingCartService.ShoppingCart.Shipping.Address.Country);
                PostalCode = ShoppingCartService.ShoppingCart.Shipping.Address.PostalCode;
                // Must come before the subdivision lookup, because it replaces Subdivisions with
                // the shipping country's list (the list GetSubdivisionId searches) and clears
                // SubdivisionId.
                await LoadSubdivisionsForCountryAsync(CountryId);
                SubdivisionId = GetSubdivisionId(ShoppingCartService.ShoppingCart.Shipping.Address.Subdivision);
            }
            else
            {
                Line1 = "";
                Line2 = "";
                City = "";
                SubdivisionId = "";
                CountryId = "";
                PostalCode = "";
                // CountryId was just cleared, but this call sets it back to "US", matching the
                // state LoadAsync leaves.
                await LoadSubdivisionsForCountryAsync("US");
            }
        }        

        /// <summary>
        /// Choosing a country always clears the selected subdivision. A null or empty id gives an
        /// empty list without calling the address service.
        /// </summary>
        public async Task LoadSubdivisionsForCountryAsync(string countryId)
        {
            CountryId = countryId;
            SubdivisionId = "";
            if (string.IsNullOrEmpty(countryId))
            {
                Subdivisions = new List<SubdivisionModel>();
            }
            else
            {
                await LoadSubdivisionsAsync();
            }
        }

        public async Task LoadSubdivisionsAsync()
        {
            IsSubdivisionsLoading = true;
            // Emptying the list before the await means anything reading Subdivisions while the
            // request runs sees no entries rather than the previous country's.
            Subdivisions = new List<SubdivisionModel>();
            Subdivisions = await addressQueryHandler.GetAllSubdivisionsForCountryAsync(CountryId);
            IsSubdivisionsLoading = false;
        }

        private string GetCountryId(string countryName)
        {
            if(string.IsNullOrEmpty(countryName))
            {
                return string.Empty;
            }
            // Uses an exact, case-sensitive name match. No match returns null, unlike the
            // empty-name case, which returns an empty string.
            return Countries.FirstOrDefault(c => c.Name == countryName)?.Id;
        }

        private string GetSubdivisionId(string subdivisionName)
        {
            if (string.IsNullOrEmpty(subdivisionName))
            {
                return string.Empty;
            }
            // Searches whatever Subdivisions currently holds, so the list for the matching country
            // must be loaded first, as CopyShippingAddressAsync does.
            return Subdivisions.FirstOrDefault(c => c.Name == subdivisionName)?.Id;
        }

        // Context          |   PaymentProfileId    |   ChargifyToken
        //  Payment Option  |       null            |       Required
        // Selected Profile |       Required        |       null
        public void SetExistingCardForPayment(string id, PersonNameSummaryModel name)
        {
            IsNewPaymentMethodSelected = false;
            // The saved profile's holder name overwrites whatever the user typed; null parts
            // become empty strings.
            FirstName = name.FirstName ?? "";
            LastName = name.LastName ?? "";
            PaymentProfileId = id;
            ChargifyToken = null;
        }

        public void SetNewCardForPayment()
        {
            IsNewPaymentMethodSelected = true;
            // Clears only the profile id; any earlier ChargifyToken value stays and will be sent.
            PaymentProfileId = null;
        }

        public async Task ProcessPaymentAsync()
        {
            IsSaving = true;
            try
            {
                // Sends the cart id together with the ETag of the current cart copy, then stores
                // the returned cart, so the next command carries the new ETag. A concurrency
                // conflict is handled by the OptimisticConcurrencyException catch.
                ShoppingCartService.ShoppingCart = await shoppingCartWebClient.HandleAsync(new ShoppingCartCommand<ShoppingCartProcessRequest>(new(ShoppingCartId, ShoppingCartService.ShoppingCart.ETag), new()
                {
                    PaymentProfileId = PaymentProfileId,
                    PaymentToken = ChargifyToken,
                }));
                Navigate($"/checkouts/{ShoppingCartId}/success");
            }
            catch (PaymentRequiredWithStrongCustomerAuthenticationException ex)
            {
                var exceptionDataReader = new ExceptionDataReader(ex.Data);
                var actionLink = exceptionDataReader.GetValue<string>("ActionLink");
                var callbackUrl = exceptionDataReader.GetValue<string>("CallBackUrl");
                var redirectUrl = $"{BaseUrl}/checkouts/{ShoppingCartId}/payment?cur={ShoppingCartService.ShoppingCart.Currency}";
                // For example, an actionLink of "A?x=1", a callbackUrl of "C", BaseUrl "B", cart
                // id "42" and currency "USD" give
                // "A?x=1&callback_url=C&redirect_url=B/checkouts/42/payment?cur=USD". The
                // parameters are joined with '&', so actionLink is expected to already contain a
                // query string.
                var authLink = $"{actionLink}&callback_url={callbackUrl}&redirect_url={redirectUrl}";
                Navigate(authLink);
            }
            catch (OptimisticConcurrencyException ex)
            {
                ShowOptimisticConcurrencyMessage(ex);
            }
            catch (PaymentRequiredException ex)
            {
                // Each failure shows two notifications: the specific message with a retry prompt,
                // then a general contact message that stays up twice as long.
                ShowNotificationMessage(new NotificationViewModel()
                {
                    Severity = MessageSeverityEnum.Error,
                    LogMessage = ex.ToString(),
                    Summary = $"{ex.Message} Please try again.",
                    Duration = 30000
                });
                ShowNotificationMessage(new NotificationViewModel()
                {
                    Severity = MessageSeverityEnum.Error,
                    LogMessage = ex.ToString(),
                    Summary = "We're sorry you're experiencing technical issues. To ensure we can handle your order as quickly as possible, please contact Sales at 555-0100 ext 2 or send us an email at sales@shop.example.\u00A0\u00A0We look forward to handling your request!",
                    Duration = 60000
                });
            }
            catch (Exception ex)
            {
                // The general catch comes last, so the strong authentication, concurrency and
                // payment-required cases above take precedence.
                ShowNotificationMessage(new NotificationViewModel()
                {
                    Severity = MessageSeverityEnum.Error,
                    LogMessage = ex.ToString(),
                    Summary = "Something went wrong, Please try again.",
                    Duration = 30000
                });
                ShowNotificationMessage(new NotificationViewModel()
                {
                    Severity = MessageSeverityEnum.Error,
                    LogMessage = ex.ToString(),
                    Summary = "We're sorry you're experiencing technical issues. To ensure we can handle your order as quickly as possible, please contact Sales at 555-0100 ext 2 or send us an email at sales@shop.example.\u00A0\u00A0We look forward to handling your request!",
                    Duration = 60000
                });
            }
            finally
            {
                // Runs on success and on every failure, including after the navigations above. It
                // reloads the cart so the process state and ETag match the server, then clears
                // IsSaving and raises DataChanged.
                await ShoppingCartService.LoadShoppingCartAsync();
                IsSaving = false;
                DataChanged();
            }
        }

        /// <summary>
        /// A public field rather than an event, so any caller can replace or invoke it; LoadAsync
        /// awaits it as its last step.
        /// </summary>
        public AsyncEventHandler VerifyCreditCardIFrameLoaded;

        public async Task LogAndShowChargifyErrorMessageAsync(string message)
        {
            // The saving state ends and is announced before the server call, so it is cleared even
            // if the command below throws.
            IsSaving = false;
            DataChanged();
                        
            // Records the card form error on the cart using the current ETag and keeps the
            // returned cart. There is no catch here, so a failing command skips both
            // notifications.
            ShoppingCartService.ShoppingCart = await shoppingCartWebClient.HandleAsync(new ShoppingCartCommand<ShoppingCartChangePaymentTokenErrorRequest>(new(ShoppingCartId, ShoppingCartService.ShoppingCart.ETag), new()
            {
                Error = message,
            }));

            ShowNotificationMessage(new NotificationViewModel()
            {
                Severity = MessageSeverityEnum.Error,
                LogMessage = message,
                Summary = message,
                Duration = 30000
            });
            ShowNotificationMessage(new NotificationViewModel()
            {
                Severity = MessageSeverityEnum.Error,
                LogMessage = message,
                Summary = "We're sorry you're experiencing technical issues. To ensure we can handle your order as quickly as possible, please contact Sales at 555-0100 ext 2 or send us an email at sales@shop.example.\u00A0\u00A0We look forward to handling your request!",
                Duration = 60000
            });
        }

        public async Task ValidatePaymentProcessAndNavigate()
        {
            // Reloads first, so the status check sees the outcome of the authentication step
            // rather than the cart held before the redirect.
            await ShoppingCartService.LoadShoppingCartAsync();

            if (ShoppingCartService.ShoppingCart.ProcessInfo?.Status == ProcessStatusEnum.Success)
            {
                Navigate($"/checkouts/{ShoppingCartService.ShoppingCart.Id}/success");
                return;
            }

            // Polls only when both an error and a strong customer authentication record are
            // present.
            if (ShoppingCartService.ShoppingCart.ProcessInfo?.Error != null && ShoppingCartService.ShoppingCart.ProcessInfo?.StrongCustomerAuthentication != null)
            {
                await ValidatePaymentProcessAndNavigateWithRetry();
                return;
            }
            else
            {
                // Any other state fails at once without polling: no error at all, or an error
                // without an authentication record.
                ShowNotificationMessage(new NotificationViewModel()
                {
                    Severity = MessageSeverityEnum.Error,
                    Summary = "Payment Failed. Please try with different card..",
                    Duration = 10000
                });
            }
        }

        private async Task ValidatePaymentProcessAndNavigateWithRetry()
        {
            // Counts the reloads made inside the loop; the first one happens immediately, even
            // though the caller has just reloaded.
            var count = 0;
            while (true)
            {
                await ShoppingCartService.LoadShoppingCartAsync();
                if (ShoppingCartService.ShoppingCart.ProcessInfo?.Status == ProcessStatusEnum.Success)
                {
                    Navigate($"/checkouts/{ShoppingCartService.ShoppingCart.Id}/success");
                    return;
                }
                // Stops after the fifth reload, about four seconds after the first.
                if (++count >= 5)
                {
                    ShowNotificationMessage(new NotificationViewModel()
                    {
                        Severity = MessageSeverityEnum.Error,
                        Summary = "Payment Failed. Please try with different card..",
                        Duration = 10000
                    });
                    break;
                }
                // The delay only runs between attempts, so five reloads are separated by four
                // one-second waits.
                await Task.Delay(TimeSpan.FromSeconds(1));
            }
        }
    }
}
