/*
 * Runs the shipping step of a registration. LoadAsync fetches the registration, may reassign its
 * user id, and throws NavigationException to redirect when the registration belongs at another
 * step; otherwise it loads countries and fills the fields from any saved shipping data. Choosing a
 * country reloads subdivisions and shipping methods, both looked up by the country id that
 * GetCountryId finds in Countries by name, so Countries must be loaded first. SaveAsync validates
 * either the pick-up fields or the address fields, setting flags the page can show, then sends a
 * change-shipping command and navigates to payment. Each command replaces Registration with the
 * model it returns, so the next command carries that model's ETag.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Bratalor.Address.Domain.Country.Models;
using Bratalor.Address.Domain.Subdivision.Models;
using Bratalor.Central.Cloud.Domain.Common.Models;
using Bratalor.Central.Cloud.Domain.Common.Validators;
using Bratalor.Central.Cloud.Domain.Currency.Models;
using Bratalor.Central.Cloud.Domain.Registration.Models;
using Bratalor.Central.Cloud.Domain.Registration.Queries;
using Bratalor.Central.Cloud.Domain.SoftwareProduct.Models;
using Bratalor.Central.Cloud.Domain.ShippingMethod.Models;
using Bratalor.Central.Store.Domain.Common;
using Bratalor.Central.Store.Domain.Common.Extensions;
using Bratalor.Central.WebClient.Domain.Registration;
using Bratalor.Central.WebClient.Domain.ShippingMethod;
using System.ComponentModel.DataAnnotations;
using SyroRix.CloudCore.Domain.Exceptions;
using Bratalor.Central.Cloud.Domain.Registration.Commands;
using Bratalor.Central.Cloud.Domain.Registration.Commands.Requests;
using Bratalor.Central.Cloud.Domain.ShippingMethod.Queries;
using Bratalor.Central.Store.Domain.Common.Exceptions;
using Bratalor.Central.Store.Domain.Common.Validators;
using Microsoft.VisualStudio.Threading;
using Bratalor.Address.Domain.Common.Models;
using SyroRix.CloudCore.Domain;
using Bratalor.Central.Store.Domain.Common.Models;

namespace Bratalor.Central.Store.Domain.Registrations
{
    public class RegistrationShippingInformationPageViewModel : BaseViewModel
    {
        readonly IRegistrationWebClient registrationWebClient;

        readonly IAddressService addressQueryHandler;

        readonly IShippingMethodWebClient shippingMethodWebClient;

        /// <summary>
        /// Starts with IsLoading true, so the page shows a loading state until LoadAsync's finally
        /// block clears it. The required flags start false and the validity flags start true, so no
        /// error shows before the first save attempt.
        /// </summary>
        public RegistrationShippingInformationPageViewModel(IRegistrationWebClient registrationWebClient, IShippingMethodWebClient shippingMethodWebClient, IAddressService addressQueryHandler)
        {
            this.registrationWebClient = registrationWebClient;
            this.shippingMethodWebClient = shippingMethodWebClient;
            this.addressQueryHandler = addressQueryHandler;

            Countries = new List<CountryModel>();
            Registration = new RegistrationModel();
            Subdivisions = new List<SubdivisionModel>();
            ShippingMethods = new List<ShippingMethodSummaryViewModel>();

            IsLoading = true;
            IsSaving = false;

            IsSubdivisionsLoading = false;

            AllowPickUp = false;
            IsShippingMethodPickUp = false;

            IsAddresseeRequired = false;
            IsAddressRequired = false;
            IsCityRequired = false;
            IsCountryRequired = false;
            IsSubdivisionRequired = false;
            IsPostalCodeRequired = false;
            IsHandCradleSerialNumberRequired = false;
            IsValidHandCradleSerialNumber = true;

            isLinkPersonalBusiness = false;
        }

        public bool IsSaving { get; set; }

        public string RegistrationId { get; private set; }

        public RegistrationModel Registration { get; private set; }

        public string Addressee { get; set; }

        public string Line1 { get; set; }

        public string Line2 { get; set; }

        public string City { get; set; }

        public string Country { get; set; }

        public string Subdivision { get; set; }

        public string PostalCode { get; set; }

        public string Phone { get; set; }

        public string HandCradleSerialNumber { get; set; }

        public bool AllowPickUp { get; set; }

        public bool IsShippingMethodPickUp { get; set; }

        public bool IsAddresseeRequired { get; set; }

        public bool IsAddressRequired { get; set; }

        public bool IsCityRequired { get; set; }

        public bool IsCountryRequired { get; set; }

        public bool IsSubdivisionsLoading { get; private set; }

        public bool IsSubdivisionRequired { get; set; }

        public bool IsPostalCodeRequired { get; set; }
        
        public bool IsHandCradleSerialNumberRequired { get; private set; }
        
        public bool IsValidHandCradleSerialNumber { get; private set; }

        /// <summary>
        /// SaveAsync reads this flag, but this class never writes it beyond its initial true.
        /// </summary>
        public bool IsValidPhoneNumber { get; set; } = true;
        
        public bool IsValidAndNonEmptyPhoneNumber { get; set; } = true;

        /// <summary>
        /// True when the product id is exactly link_business or link_personal. For these products,
        /// any existing ProcessInfo sends the user to the success page.
        /// </summary>
        public bool isLinkPersonalBusiness { get; set; }

        /// <summary>
        /// Holds the id of the selected method, not its display name.
        /// </summary>
        [FieldRequired]
        public string ShippingMethod { get; set; }

        /// <summary>
        /// All Countries
        /// </summary>
        public IEnumerable<CountryModel> Countries { get; private set; }

        /// <summary>
        /// Subdivisions filtered by country currently selected
        /// </summary>
        public IEnumerable<SubdivisionModel> Subdivisions { get; private set; }

        /// <summary>
        /// Shipping methods filtered by country and currency currently selected
        /// </summary>
        public IEnumerable<ShippingMethodSummaryViewModel> ShippingMethods { get; private set; }

        public string SoftwareProductId
        {
            get
            {
                // Yields null when Registration, Plan or SoftwareProduct is missing, so the
                // comparisons in LoadAsync are then simply false.
                return Registration?.Plan?.SoftwareProduct?.Id;
            }
        }

        #region Methods

        /// <summary>
        /// Registration Details Loading
        /// </summary>
        public async Task LoadAsync(string id, string userId)
        {
            RegistrationId = id;
            // This runs before the try block, so any exception it raises reaches the caller and is
            // not turned into navigation.
            RequiredStringValidator.Validate(id, "id");

            IsLoading = true;
            try
            {
                var query = new RegistrationGetByIdQuery
                {
                    Id = id
                };

                var model = await registrationWebClient.HandleAsync(query);
                // A missing registration becomes an empty model with a null Id, so the later steps
                // still have a non-null object to read.
                Registration = model ?? new RegistrationModel();
                isLinkPersonalBusiness = (SoftwareProductId == "link_business" ||
                    SoftwareProductId == "link_personal");
               
                // The order matters. The user-id change may replace Registration, so the state
                // checks must see the returned model. Countries must be loaded before prefilling,
                // because prefilling resolves country ids by name.
                await ChangeRegistrationUserIdAsync(userId);
                PreValidateRegistrationState();
                Countries = await addressQueryHandler.GetAllCountriesAsync();
                await PrefillShippingAddressAsync();
            }
            catch (NavigationException ex)
            {
                // Redirects raised here come from the state checks, and they skip the remaining
                // steps, so Countries and the shipping fields stay at their defaults.
                Navigate(ex.Uri);
            }
            finally
            {
                IsLoading = false;
            }
        }

        /// <summary>
        /// Checks run in a fixed order and the first match redirects. For example, a registration
        /// with items and a customer but no agreement goes to the agreement step, even when
        /// shipping is not required. Only a registration that passes every check stays on this
        /// page.
        /// </summary>
        private void PreValidateRegistrationState()
        {
            if (Registration.ProcessInfo?.Status == ProcessStatusEnum.Completed || (isLinkPersonalBusiness && Registration.ProcessInfo!=null))
            {
                throw new NavigationException($"/registrations/{RegistrationId}/success");
            }

            if (Registration.Items is null || !Registration.Items.Any())
            {
                throw new NavigationException($"/registrations/{RegistrationId}/plan");
            }

            if (Registration.Customer is null)
            {
                throw new NavigationException($"/registrations/{RegistrationId}/information");
            }

            if (Registration.Agreement is null)
            {
                throw new NavigationException($"/registrations/{RegistrationId}/agreement");
            }

            if (!Registration.ShippingRequired)
            {
                throw new NavigationException($"/registrations/{RegistrationId}/payment?cur={Registration.Currency}");
            }
        }

        /// <summary>
        /// Skips the update when both ids are empty, when the registration was not found, when they
        /// already match, or when the process is completed or queued.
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

            // A case-sensitive match. For example, with Registration.UserId "a" and userId null,
            // none of the checks return, so the command below sets UserId to null.
            if (!string.IsNullOrEmpty(Registration.UserId) && Registration.UserId.Equals(userId))
            {
                return;
            }

            if (Registration.ProcessInfo != null)
            {
                if ((Registration.ProcessInfo.Status == ProcessStatusEnum.Completed || Registration.ProcessInfo.Status == ProcessStatusEnum.Queued))
                {
                    return;
                }
            }

            // Sends the registration's id and ETag, and keeps the model that comes back.
            Registration = await registrationWebClient.HandleAsync(
                new RegistrationCommand<RegistrationChangeUserIdRequest>(
                    new RegistrationIdentifier(Registration.Id, Registration.ETag),
                    new RegistrationChangeUserIdRequest
                    {
                        UserId = userId
                    }));
        }

        async Task PrefillShippingAddressAsync()
        {
            // Pick-up is allowed only when the attached promotion says so. This must be set before
            // the shipping methods load, because the query passes it as IncludePickUp.
            AllowPickUp = Registration.Promotion?.Promotion?.AllowPickUp ?? false;

            if (Registration.Shipping != null)
            {
                Addressee = Registration.Shipping.Addressee;
                Phone = Registration.Shipping.Phone;
                ShippingMethod = Registration.Shipping.Method?.Id;
                HandCradleSerialNumber = Registration.Shipping.HandCradleSerialNumber;
                // A saved shipping record without a method counts as not pick-up.
                IsShippingMethodPickUp = Registration.Shipping.Method?.PickUp ?? false;
            }

            if (Registration.Shipping?.Address != null)
            {
                Line1 = Registration.Shipping.Address.Line1;
                Line2 = Registration.Shipping.Address.Line2;
                City = Registration.Shipping.Address.City;
                Country = Registration.Shipping.Address.Country;
                PostalCode = Registration.Shipping.Address.PostalCode;

                // Passing false keeps the restored ShippingMethod. The load resets Subdivision to
                // "", which is why the saved subdivision is assigned only afterwards.
                await LoadSubdivisionsAndShippingMethodsForCountryAsync(Country, false);

                Subdivision = string.IsNullOrEmpty(Registration.Shipping.Address.Subdivision) ? "" : Registration.Shipping.Address.Subdivision;
            }
            else
            {
                // With no saved address, the default is the country named "United States".
                // GetCountryId needs that exact name in Countries.
                await LoadSubdivisionsAndShippingMethodsForCountryAsync("United States", false);
            }            
        }

        /// <summary>
        /// When clearShippingMethod is true, the selected shipping method is cleared as well, since
        /// methods depend on the country.
        /// </summary>
        public async Task LoadSubdivisionsAndShippingMethodsForCountryAsync(string countryName, bool clearShippingMethod)
        {
            Country = countryName;
            // The previous subdivision belongs to the old country, so it is cleared on every
            // change.
            Subdivision = "";
            if (clearShippingMethod)
            {
                ShippingMethod = "";
            }

            // An empty name empties both lists without calling GetCountryId, which could not find
            // a country for it.
            if (string.IsNullOrEmpty(countryName))
            {
                Subdivisions = new List<SubdivisionModel>();
                ShippingMethods = new List<ShippingMethodSummaryViewModel>();
                return;
            }

            await LoadSubdivisionsAsync();
            await LoadShippingMethodsAsync();
        }

        public async Task LoadSubdivisionsAsync()
        {
            IsSubdivisionsLoading = true;
            // Clearing first keeps the old country's subdivisions from showing while the request
            // is pending.
            Subdivisions = new List<SubdivisionModel>();
            Subdivisions = await addressQueryHandler.GetAllSubdivisionsForCountryAsync(GetCountryId());
            
            IsSubdivisionsLoading = false;
        }

        async Task LoadShippingMethodsAsync()
        {
            // Methods are filtered by the country id and the registration's currency. Pick-up
            // methods are included only when AllowPickUp is set.
            var shippingMethods = await shippingMethodWebClient.HandleAsync(new ShippingMethodGetAllSummariesFromCacheQuery
            {
                Query = new ShippingMethodGetAllQuery
                {
                    Country = GetCountryId(),
                    Currency = Registration.Currency,
                    Registration = true,
                    IncludePickUp = AllowPickUp
                }
            });

            if (shippingMethods is null)
            {
                ShippingMethods = new List<ShippingMethodSummaryViewModel>();
                return;
            }

            // Select is lazy, so the projection runs again each time ShippingMethods is
            // enumerated.
            ShippingMethods = shippingMethods.Select(shippingMethod => new ShippingMethodSummaryViewModel
            {
                Id = shippingMethod.Id,
                Name = shippingMethod.FormatShippingMethodName(),
                Price = shippingMethod.Price,
                PickUp = shippingMethod.PickUp
            });
        }

        string GetCountryId()
        {
            // Expects Country to equal, case-sensitively, the Name of a loaded country. With no
            // match, FirstOrDefault yields null and reading Id throws NullReferenceException.
            return Countries.FirstOrDefault(c => c.Name == Country).Id;
        }

        /// <summary>
        /// Save Shipping Information
        /// </summary>
        public async Task SaveAsync()
        {
            // Pick-up sends neither addressee nor phone, so both are cleared before the command is
            // built.
            if (IsShippingMethodPickUp)
            {
                Addressee = null;
                Phone = null;

                // A serial number is required only when the plan includes a hand cradle. The
                // method returns before anything is sent.
                if (Registration.Plan.IncludeHandCradle && string.IsNullOrWhiteSpace(HandCradleSerialNumber))
                {
                    IsHandCradleSerialNumberRequired = true;

                    return;
                }

                if (Registration.Plan.IncludeHandCradle && !string.IsNullOrWhiteSpace(HandCradleSerialNumber))
                {
                    try
                    {
                        // The validator signals a bad serial number with ArgumentException. That
                        // sets the invalid flag and stops the save.
                        HandCradleSerialNumberValidator.NormalizeAndValidate(HandCradleSerialNumber);
                    }
                    catch (System.ArgumentException)
                    {
                        IsValidHandCradleSerialNumber = false;
                        return;
                    }
                }
            }
            else
            {
                // The phone is checked before the address. Saving stops on an empty or invalid
                // phone, and the address flags are left as they were.
                if (string.IsNullOrEmpty(Phone) || !IsValidPhoneNumber)
                {
                    IsValidAndNonEmptyPhoneNumber = false;

                    return;
                }
                IsValidAndNonEmptyPhoneNumber = true;

                // All four flags are computed before any return, so every missing field is marked
                // in one attempt. A field that is now filled has its flag cleared.
                IsAddresseeRequired = string.IsNullOrWhiteSpace(Addressee);
                IsAddressRequired = string.IsNullOrWhiteSpace(Line1);
                IsCityRequired = string.IsNullOrWhiteSpace(City);
                IsCountryRequired = string.IsNullOrWhiteSpace(Country);

                if (IsAddresseeRequired || IsAddressRequired || IsCityRequired || IsCountryRequired)
                {
                    return;
                }

                // validating field based on the country selected
                var countryModel = Countries.FirstOrDefault(c => c.Name == Country);

                // Whether a subdivision is needed depends on the chosen country's model. The
                // postal code is required for every country.
                IsSubdivisionRequired = countryModel.SubdivisionRequired;
                IsPostalCodeRequired = true;

                if ((IsPostalCodeRequired && string.IsNullOrWhiteSpace(PostalCode)) || (IsSubdivisionRequired && string.IsNullOrWhiteSpace(Subdivision)))
                {
                    return;
                }
            }

            // Users blocked because they already own the product get an error, and nothing is
            // sent.
            if (Registration.Customer?.BlockedAlreadyOwnsProduct == true)
            {
                ShowNotificationMessage(new NotificationViewModel
                {
                    Severity = MessageSeverityEnum.Error,
                    Summary = $"There is already an {Registration.Plan.SoftwareProduct.Name} account associated with this email address."
                });

                return;
            }

            IsSaving = true;

            try
            {
                StreetAddressModel streetAddressModel = null;

                // Pick-up sends a null address. Only delivery builds one from the fields.
                if (!IsShippingMethodPickUp)
                {
                    streetAddressModel = new StreetAddressModel
                    {
                        Line1 = Line1,
                        Line2 = Line2,
                        City = City,
                        Country = Country,
                        Subdivision = Subdivision,
                        PostalCode = PostalCode
                    };
                }

                Registration = await registrationWebClient.HandleAsync(
                    new RegistrationCommand<RegistrationChangeShippingRequest>(
                        new RegistrationIdentifier(Registration.Id, Registration.ETag),
                        new RegistrationChangeShippingRequest
                        {
                            MethodId = ShippingMethod,
                            Address = streetAddressModel,
                            Addressee = Addressee,
                            Phone = Phone,
                            HandCradleSerialNumber = Registration.Plan.IncludeHandCradle && IsShippingMethodPickUp ? HandCradleSerialNumber : null
                        }));

                // The currency comes from the returned registration.
                Navigate($"/registrations/{RegistrationId}/payment?cur={Registration.Currency}");
            }
            catch (OptimisticConcurrencyException ex)
            {
                // A stale ETag fails the save with this exception, and the user sees the
                // concurrency message instead of navigating.
                ShowOptimisticConcurrencyMessage(ex);
            }
            catch (System.ArgumentException ex)
            {
                ShowNotificationMessage(new NotificationViewModel
                {
                    Severity = MessageSeverityEnum.Error,
                    Summary = ex.Message
                });
            }
            finally
            {
                IsSaving = false;
            }
        }
        #endregion
    }
}
