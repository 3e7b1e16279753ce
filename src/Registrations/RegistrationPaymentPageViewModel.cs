/*
 * Drives the payment step of a registration. It loads the registration, sends the user back to an
 * earlier step when data is missing, collects a billing address and a choice between a saved
 * payment profile and a new card token, and sends the process command. Each call to the
 * registration web client replaces the Registration property with the server's copy, so the next
 * command carries that copy's ETag. LoadAsync must run first, because the address lookups use the
 * countries and subdivisions it fills. ValidatePaymentProcessAndNavigate reloads the registration
 * and, when it holds both an error and a strong customer authentication record, polls it before
 * choosing between success and a failure message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Bratalor.Address.Domain.Country.Models;
using Bratalor.Address.Domain.Subdivision.Models;
using Bratalor.Central.Cloud.Domain.Common.Models;
using Bratalor.Central.Cloud.Domain.PaymentProfile.Models;
using Bratalor.Central.Cloud.Domain.PaymentProfile.Queries;
using Bratalor.Central.Cloud.Domain.Registration.Commands;
using Bratalor.Central.Cloud.Domain.Registration.Commands.Requests;
using Bratalor.Central.Cloud.Domain.Registration.Models;
using Bratalor.Central.Cloud.Domain.Registration.Queries;
using Bratalor.Central.Store.Domain.Common;
using Bratalor.Central.Store.Domain.Common.Exceptions;
using Bratalor.Central.Store.Domain.Common.Models;
using Bratalor.Central.WebClient.Domain.PaymentProfile;
using Bratalor.Central.WebClient.Domain.Registration;
using SyroRix.CloudCore.Domain;
using SyroRix.CloudCore.Domain.Exceptions;
using Microsoft.VisualStudio.Threading;
using Bratalor.Chargify.Domain.Common.Exceptions;

namespace Bratalor.Central.Store.Domain.Registrations
{
    /// <summary>
    /// Keeps all page state in its own properties. The page reads these between calls, and
    /// DataChanged is raised after a payment attempt so it redraws.
    /// </summary>
    public class RegistrationPaymentPageViewModel : BaseViewModel
    {
        /// <summary>
        /// Serves both the registration queries and the commands that change it: user id, process,
        /// price refresh and token error.
        /// </summary>
        private readonly IRegistrationWebClient registrationWebClient;
        private readonly IPaymentProfileWebClient paymentProfileWebClient;
        /// <summary>
        /// Supplies the country list and the subdivisions for one country, which the address form
        /// and the name lookups depend on.
        /// </summary>
        private readonly IAddressService addressQueryHandler;
        private readonly PaymentGatewayHelper paymentGatewayHelper;

        /// <summary>
        /// Raised at the end of LoadAsync, only once the registration, countries and default
        /// subdivisions are loaded and the state checks have passed.
        /// </summary>
        public AsyncEventHandler VerifyCreditCardIFrameLoaded;

        public RegistrationPaymentPageViewModel(IRegistrationWebClient registrationWebClient,
            IPaymentProfileWebClient paymentProfileWebClient, IAddressService addressQueryHandler, PaymentGatewayHelper paymentGatewayHelper)
        {
            this.registrationWebClient = registrationWebClient;
            this.paymentProfileWebClient = paymentProfileWebClient;
            this.addressQueryHandler = addressQueryHandler;
            this.paymentGatewayHelper = paymentGatewayHelper;
            this.Countries = new List<CountryModel>();
            this.Registration = new RegistrationModel();
            this.Subdivisions = new List<SubdivisionModel>();
            // The page starts in the loading state, and only the finally block of LoadAsync clears
            // it. New-card payment is the default until a saved profile is chosen.
            this.IsLoading = true;
            this.IsSubdivisionsLoading = false;
            this.IsNewPaymentMethodSelected = true;
        }       
        public bool IsSaving { get; set; }
        /// <summary>
        /// Set by the caller and used in every route and command. It is kept apart from
        /// Registration.Id, which can be null when the lookup finds nothing.
        /// </summary>
        public string RegistrationId { get; set; }
        public RegistrationModel Registration { get; private set; }
        public IEnumerable<PaymentProfileModel> PaymentProfiles { get; set; }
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
        public string BaseUrl { get; set; }
        /// <summary>
        /// Filled by LoadAsync from SoftwareProductId, so it stays false until a registration has
        /// loaded.
        /// </summary>
        public bool isLinkPersonalBusiness { get; set; }
        public IEnumerable<CountryModel> Countries { get; private set; }
        public IEnumerable<SubdivisionModel> Subdivisions { get; private set; }
        public string DefaultGatewayHandle(string currency)
        {
            return paymentGatewayHelper.GetDefaultGatewayHandle(currency);
        }

        /// <summary>
        /// Each link in the chain is null-checked, so a registration with no plan or product gives
        /// null rather than throwing.
        /// </summary>
        public string SoftwareProductId => this.Registration?.Plan?.SoftwareProduct?.Id;

        public async Task LoadAsync(string id, string userId)
        {
            RequiredStringValidator.Validate(id, nameof(id));
            this.IsLoading = true;
            try
            {
                var registrationQuery = new RegistrationGetByIdQuery { Id = id };
                // A null response becomes an empty model, so the steps below never see a null
                // Registration.
                var registrationResponse = await this.registrationWebClient.HandleAsync(registrationQuery);
                this.Registration = registrationResponse ?? new RegistrationModel();
                this.isLinkPersonalBusiness = this.SoftwareProductId == "link_business" || this.SoftwareProductId == "link_personal";
                // The user id is changed before the state checks, so those checks and the name
                // fields read the copy returned by the change command.
                await ChangeRegistrationUserIdAsync(userId);
                // Throws NavigationException when the registration is not ready for payment. The
                // catch below turns that into a redirect and skips the remaining loads.
                this.PreValidateRegistrationState();
                this.FirstName = Registration.Customer?.Name?.FirstName ?? "";
                this.LastName = Registration.Customer?.Name?.LastName ?? "";
                this.Countries = await this.addressQueryHandler.GetAllCountriesAsync();
                // The address form starts on US subdivisions. This also sets CountryId to "US" and
                // clears SubdivisionId.
                await this.LoadSubdivisionsForCountryAsync("US");
                // With no subscriber the null-conditional gives null. The fallback to a completed
                // task keeps the await from throwing.
                await (this.VerifyCreditCardIFrameLoaded?.InvokeAsync(this, EventArgs.Empty) ?? Task.CompletedTask);
            }
            catch (NavigationException ex)
            {
                this.Navigate(ex.Uri);
            }
            finally
            {
                // Other exceptions still propagate, but loading always ends here.
                this.IsLoading = false;
            }
        }
        /// <summary>
        /// The checks run in a fixed order and the first failing one decides the redirect. A
        /// processed registration goes to success even if later fields are missing. Next come an
        /// empty item list (plan), a missing customer (information), a missing agreement
        /// (agreement) and, only when shipping is required, missing shipping data.
        /// </summary>
        private void PreValidateRegistrationState()
        {
            var pi = this.Registration.ProcessInfo;
            if (pi != null && pi.Status == ProcessStatusEnum.Processed)
                throw new NavigationException($"/registrations/{this.RegistrationId}/success");
            var items = this.Registration.Items;
            if (items == null || !items.Any())
                throw new NavigationException($"/registrations/{this.RegistrationId}/plan");
            if (this.Registration.Customer == null)
                throw new NavigationException($"/registrations/{this.RegistrationId}/information");
            if (this.Registration.Agreement == null)
                throw new NavigationException($"/registrations/{this.RegistrationId}/agreement");
            if (this.Registration.ShippingRequired && this.Registration.Shipping == null) 
                throw new NavigationException($"/registrations/{this.RegistrationId}/shipping");            
        }

        /// <summary>
        /// Skips the command when both ids are empty, when the registration was not found, when the
        /// id is already set to the same value, or while the registration is Processing or
        /// Processed. An empty userId on a registration that already has a user still sends the
        /// change.
        /// </summary>
        public async Task ChangeRegistrationUserIdAsync(string userId)
        {
            if (string.IsNullOrEmpty(Registration.UserId) && string.IsNullOrEmpty(userId))
            {
                return;
            }
            // A registration that was not found has no id to change; the state checks send it back.
            if (Registration.Id is null)
            {
                return;
            }
            // String.Equals here is an ordinal, case-sensitive comparison, so ids that differ only
            // in case still send the change.
            if (!string.IsNullOrEmpty(Registration.UserId) && Registration.UserId.Equals(userId))
            {
                return;
            }
            if (Registration.ProcessInfo != null)
            {
                if (Registration.ProcessInfo.Status == ProcessStatusEnum.Processed ||
                    Registration.ProcessInfo.Status == ProcessStatusEnum.Processing)
                {
                    return;
                }
            }
            
            // The identifier pairs the registration id with the ETag of the copy loaded just
            // before.
            var command = new RegistrationCommand<RegistrationChangeUserIdRequest>(
                    new RegistrationIdentifier(Registration.Id, Registration.ETag),
                    new RegistrationChangeUserIdRequest
                    {
                        UserId = userId
                    }
            );
            // The returned registration replaces the loaded one, so later commands use its newer
            // ETag.
            this.Registration = await this.registrationWebClient.HandleAsync(command);
        }

        /// <summary>
        /// The id is a customer id. Paged is false, so Items holds every profile of that customer.
        /// </summary>
        public async Task LoadPaymentProfilesAsync(string id)
        {
            RequiredStringValidator.Validate(id, nameof(id));
            var pagedResult = await this.paymentProfileWebClient.HandleAsync(new PaymentProfileGetAllQuery
            {
                CustomerId = id,
                Paged = false
            });
            this.PaymentProfiles = pagedResult.Items;
        }


        /// <summary>
        /// Takes the checkbox value as text. bool.Parse accepts "true" or "false" in any letter
        /// case and throws on other non-empty text, while null or empty counts as unchecked.
        /// </summary>
        public async Task CopyShippingAddressAsync(string IsChecked)
        {
            if (!string.IsNullOrEmpty(IsChecked) && bool.Parse(IsChecked) == true)
            {
                this.Line1= Registration.Shipping.Address.Line1;
                this.Line2 = Registration.Shipping.Address.Line2;
                this.City = Registration.Shipping.Address.City;
                // The shipping address stores a country name. It is matched to an id here, and a
                // name that matches nothing gives null, which leaves the subdivision list empty.
                this.CountryId = GetCountryId(Registration.Shipping.Address.Country);
                this.PostalCode= Registration.Shipping.Address.PostalCode;
                // Reloading clears SubdivisionId, so the shipping subdivision has to be looked up
                // after this call, against the new list.
                await this.LoadSubdivisionsForCountryAsync(CountryId);
                this.SubdivisionId = GetSubdivisionId(Registration.Shipping.Address.Subdivision);
            }
            else
            {
                this.Line1 = "";
                this.Line2 = "";
                this.City = "";
                this.SubdivisionId="";
                // Clearing CountryId has no lasting effect, because the reload below sets it back
                // to "US".
                this.CountryId = "";
                this.PostalCode = "";
                await this.LoadSubdivisionsForCountryAsync("US");
            }
        }

        public async Task LoadSubdivisionsForCountryAsync(string countryId)
        {
            // Sets CountryId first because LoadSubdivisionsAsync reads it. A country change always
            // drops the chosen subdivision.
            this.CountryId = countryId;
            this.SubdivisionId = "";
            if (string.IsNullOrEmpty(countryId))
            {
                this.Subdivisions = new List<SubdivisionModel>();
            }
            else
            {
                await this.LoadSubdivisionsAsync();
            }
        }

        public async Task LoadSubdivisionsAsync()
        {
            this.IsSubdivisionsLoading = true;
            // Empties the list before the await, so the page shows no stale subdivisions from the
            // previous country while loading.
            this.Subdivisions = new List<SubdivisionModel>();
            this.Subdivisions = await this.addressQueryHandler.GetAllSubdivisionsForCountryAsync(this.CountryId);
            this.IsSubdivisionsLoading = false;
        }
        private string GetCountryId(string countryName)
        {
            // Matches on the exact country name; gives null when no country matches.
            return Countries.FirstOrDefault(c => c.Name == countryName)?.Id;
        }
        /// <summary>
        /// An empty name gives an empty string, while a name missing from the loaded list gives
        /// null. The list must belong to the current country.
        /// </summary>
        private string GetSubdivisionId(string subdivisionName)
        {
            if(string.IsNullOrEmpty(subdivisionName))
            {
                return string.Empty;
            }
            return Subdivisions.FirstOrDefault(c => c.Name == subdivisionName)?.Id;
        }
        /// <summary>
        /// Drops any card token, so ProcessPaymentAsync sends only the saved profile id. The
        /// billing name is taken from the chosen profile.
        /// </summary>
        public void SetExistingCardForPayment(string id,PersonNameSummaryModel name)
        {

            this.IsNewPaymentMethodSelected = false;
            this.FirstName = name.FirstName??"";
            this.LastName = name.LastName ?? "";
            this.PaymentProfileId = id;
            this.ChargifyToken = null;
        }

        /// <summary>
        /// Clears only the profile id. The token stays null until the page sets ChargifyToken from
        /// the new card.
        /// </summary>
        public void SetNewCardForPayment()
        {
            this.IsNewPaymentMethodSelected = true;
            this.PaymentProfileId = null;
        }

        public async Task ProcessPaymentAsync()
        {
            this.IsSaving = true;
            try
            {
                // Sends both fields. Only one is expected to be set, depending on which selection
                // method ran last.
                var command = new RegistrationCommand<RegistrationProcessRequest>(
                    new RegistrationIdentifier(this.RegistrationId, this.Registration.ETag),
                    new RegistrationProcessRequest
                    {
                        PaymentProfileId = this.PaymentProfileId,
                        PaymentToken = this.ChargifyToken
                    }    
                );
                // Success navigates away, but the finally block still reloads the registration.
                this.Registration = await this.registrationWebClient.HandleAsync(command);
                this.Navigate($"/registrations/{this.RegistrationId}/success");
            }
            catch (PaymentRequiredWithStrongCustomerAuthenticationException ex)
            {

                // The exception data supplies the authentication action link and callback URL. The
                // redirect brings the user back to this payment page.
                ExceptionDataReader reader = new ExceptionDataReader(ex.Data);
                string ActionLink = reader.GetValue<string>("ActionLink");
                string CallBackUrl= reader.GetValue<string>("CallBackUrl");
                string RedirectUrl = $"{BaseUrl}/registrations/{this.Registration.Id}/payment?cur={Registration.Currency}";
                // Example: ActionLink "A?x=1", CallBackUrl "C", BaseUrl "B", id "r1" and currency
                // "EUR" give
                // "A?x=1&callback_url=C&redirect_url=B/registrations/r1/payment?cur=EUR".
                string paymentUrl = $"{ActionLink}&callback_url={CallBackUrl}&redirect_url={RedirectUrl}";             
                this.Navigate(paymentUrl);
                return;
            }
            catch (OptimisticConcurrencyException ex)
            {
                this.ShowOptimisticConcurrencyMessage(ex);
            }
            catch (PaymentRequiredException ex)
            {
                // Shows two notifications in turn: the gateway's message for 30 seconds, then a
                // contact message for 60 seconds.
                this.ShowNotificationMessage(new NotificationViewModel
                {
                    Severity = MessageSeverityEnum.Error,
                    LogMessage = ex.ToString(),
                    Summary = ex.Message + " Please try again.",
                    Duration = 30000,
                });
                this.ShowNotificationMessage(new NotificationViewModel
                {
                    Severity = MessageSeverityEnum.Error,
                    LogMessage = ex.ToString(),
                    Summary = $"We're sorry you're experiencing technical issues. To ensure we can handle your order as quickly as possible, please contact Sales at 555-0100 ext 2 or send us an email at sales@company.example."+ "\u00A0" + "\u00A0"+ "We look forward to handling your request!",
                    Duration = 60000,
                });
            }
            catch (InvalidOperationException ex)
            {
                // Known error keys in the exception data pick a specific message. Any other key
                // falls through to the generic contact message.
                ExceptionDataReader reader = new ExceptionDataReader(ex.Data);
                if (reader.HasError("BlockedAlreadyOwnsProduct"))
                {
                    
                    this.ShowNotificationMessage(new NotificationViewModel
                    {
                        Severity = MessageSeverityEnum.Error,
                        LogMessage = ex.ToString(),
                        Summary = this.SoftwareProductId == "link_business" || this.SoftwareProductId == "link_personal" ? "There is already a BRATALOR Link subscription associated with this email address." : "There is already a "+Registration.Plan.SoftwareProduct.Name + " account associated with this email address.",
                    });
                    return;
                }
                else if (reader.HasError("RegistrationAgeRequirement"))
                {
                    string minAge = reader.GetValue<string>("MinimumAge");
                    this.ShowNotificationMessage(new NotificationViewModel
                    {
                        Severity = MessageSeverityEnum.Error,
                        LogMessage = ex.ToString(),
                        Summary = "Your must be " + minAge + " years older to proceed.",
                    });
                    // This leaves the method after the message. The finally block still reloads
                    // before the exception reaches the caller.
                    throw new NavigationException($"/registrations/{this.RegistrationId}/information");
                }
                else if (reader.HasError("RegistrationPricesChanged"))
                {
                    this.ShowNotificationMessage(new NotificationViewModel
                    {
                        Severity = MessageSeverityEnum.Error,
                        LogMessage = ex.ToString(),
                        Summary = "The prices for the items in the order have changed. Please review and try again."
                    });
                    // Re-prices the registration with the current ETag. The finally block then
                    // reloads it again for display.
                    await RefreshPriceAsync();
                    return;
                }
                else if (reader.HasError("RegistrationPromotionExpired"))
                {
                    this.ShowNotificationMessage(new NotificationViewModel
                    {
                        Severity = MessageSeverityEnum.Error,
                        LogMessage = ex.ToString(),
                        Summary = "The promotion you used is expired. Please close the browser and try again."
                    });
                    return;
                }
                this.ShowNotificationMessage(new NotificationViewModel
                {
                    Severity = MessageSeverityEnum.Error,
                    LogMessage = ex.ToString(),
                    Summary = $"We're sorry you're experiencing technical issues. To ensure we can handle your order as quickly as possible, please contact Sales at 555-0100 ext 2 or send us an email at sales@company.example." + "\u00A0"+"We look forward to handling your request!",
                    Duration = 60000
                });
            }
            catch (Exception ex)
            {
                this.ShowNotificationMessage(new NotificationViewModel
                {
                    Severity = MessageSeverityEnum.Error,
                    LogMessage = ex.ToString(),
                    Summary = "Something went wrong, Please try again.."
                });
            }
            finally
            {
                // Runs after every outcome, including success and the authentication redirect. A
                // null result again becomes an empty model.
                var registrationQuery = new RegistrationGetByIdQuery { Id = this.RegistrationId };
                var registrationResponse = await this.registrationWebClient.HandleAsync(registrationQuery);
                this.Registration = registrationResponse ?? new RegistrationModel();
                this.IsSaving = false;
                // The saving flag is cleared before DataChanged, so the redraw shows the page as
                // editable.
                this.DataChanged();
            }
        }
        public async Task RefreshPriceAsync()
        {
            this.Registration = await this.registrationWebClient.HandleAsync(
                new RegistrationCommand<RegistrationRefreshPricesRequest>(
                    new RegistrationIdentifier(this.RegistrationId, this.Registration.ETag),
                    new RegistrationRefreshPricesRequest()
                ));
        }
        /// <summary>
        /// The saving state is cleared and the page redrawn before the server call. The error is
        /// then stored on the registration through a command, and two notifications follow: the raw
        /// message for 30 seconds and a contact message for 60 seconds.
        /// </summary>
        public async Task LogAndShowChargifyErrorMessageAsync(string message)
        {
            this.IsSaving = false;
            this.DataChanged();
            this.Registration = await this.registrationWebClient.HandleAsync(
                new RegistrationCommand<RegistrationChangePaymentTokenErrorRequest>(
                    new RegistrationIdentifier(this.RegistrationId, this.Registration.ETag),
                    new RegistrationChangePaymentTokenErrorRequest()
                    {
                        Error = message
                    }
            ));

            this.ShowNotificationMessage(new NotificationViewModel
            {
                Severity = MessageSeverityEnum.Error,
                LogMessage = message,
                Summary = message,
                Duration = 30000,
            });
            this.ShowNotificationMessage(new NotificationViewModel
            {
                Severity = MessageSeverityEnum.Error,
                LogMessage = message,
                Summary = "We're sorry you're experiencing technical issues."+ "\u00A0" + "To ensure we can handle your order as quickly as possible, please contact Sales at 555-0100 ext 2 or send us an email at sales@company.example." + "\u00A0" + "\u00A0" + "We look forward to handling your request!",
                Duration = 60000,
            });

        }

        /// <summary>
        /// Reads a fresh copy before deciding. An error with no strong customer authentication
        /// record fails at once without polling.
        /// </summary>
        public async Task ValidatePaymentProcessAndNavigate()
        {  
            this.Registration = await this.registrationWebClient.HandleAsync(
                new RegistrationGetByIdQuery { Id = this.RegistrationId });
            var pi = this.Registration.ProcessInfo;
            if (pi != null && pi.Status == ProcessStatusEnum.Processed)
            {
                this.Navigate($"/registrations/{this.Registration.Id}/success");
                return;
            }
            // Both an error and an authentication record must be present. This means a card check
            // may still be settling, so the status is polled.
            if (this.Registration.ProcessInfo?.Error != null && this.Registration.ProcessInfo?.StrongCustomerAuthentication != null)
            {
                await ValidatePaymentProcessAndNavigateWithRetry();
            }
            else
            {
                this.ShowNotificationMessage(new NotificationViewModel
                {
                    Severity = MessageSeverityEnum.Error,
                    Summary = "Payment Failed. Please try with different card..",
                    Duration = 10000
                });
            }
        }

        /// <summary>
        /// Polls the registration once a second, at most five times, so the status after a card
        /// check has time to settle. A Processed status navigates to success and ends the polling.
        /// </summary>
        private async Task ValidatePaymentProcessAndNavigateWithRetry()
        {
            // Counts fetches that are not yet processed. The message appears on the fifth such
            // fetch, so there are at most five fetches with four one-second waits between them.
            int paymentFailedRetryCount = 0;
            while (true)
            {
                this.Registration = await this.registrationWebClient.HandleAsync(
                    new RegistrationGetByIdQuery { Id = this.RegistrationId });
                var pi = this.Registration.ProcessInfo;
                if (pi != null && pi.Status == ProcessStatusEnum.Processed)
                {
                    this.Navigate($"/registrations/{this.Registration.Id}/success");
                    return;
                }

                paymentFailedRetryCount++;
                if (paymentFailedRetryCount >= 5)
                {
                    this.ShowNotificationMessage(new NotificationViewModel
                    {
                        Severity = MessageSeverityEnum.Error,
                        Summary = "Payment Failed. Please try with different card..",
                        Duration = 10000
                    });
                    break;
                }
                // The wait comes after the count check, so the last failing fetch shows the
                // message without a final delay.
                await Task.Delay(TimeSpan.FromSeconds(1));
            }         
        }
    }
}
