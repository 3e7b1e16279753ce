/*
 * Drives the terms-and-conditions step of a registration. LoadAsync fetches the registration,
 * moves it to the given user when allowed, checks its state and loads the agreement for the plan's
 * software product. A failed state check throws NavigationException, which LoadAsync turns into a
 * Navigate call and which skips the agreement load. AgreeToTermsAsync then sends the loaded
 * agreement's version with the registration's id and ETag, and moves on to shipping or payment.
 * LoadAsync must complete first, since Registration and Agreement hold only empty models until
 * then.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Threading.Tasks;
using Bratalor.Central.Cloud.Domain.Agreement.Models;
using Bratalor.Central.Cloud.Domain.Agreement.Queries;
using Bratalor.Central.Cloud.Domain.Common.Aggregate.ValueObjects;
using Bratalor.Central.Cloud.Domain.Common.Models;
using Bratalor.Central.Cloud.Domain.PhysicalProduct;
using Bratalor.Central.Cloud.Domain.PhysicalProduct.Queries;
using Bratalor.Central.Cloud.Domain.Registration.Commands;
using Bratalor.Central.Cloud.Domain.Registration.Commands.Requests;
using Bratalor.Central.Cloud.Domain.Registration.Models;
using Bratalor.Central.Cloud.Domain.Registration.Queries;
using Bratalor.Central.Cloud.Domain.SoftwareProduct.Models;
using Bratalor.Central.Store.Domain.Common;
using Bratalor.Central.Store.Domain.Common.Extensions;
using Bratalor.Central.Store.Domain.Common.Models;
using Bratalor.Central.Store.Domain.Checkouts;
using Bratalor.Central.WebClient.Domain.Agreement;
using Bratalor.Central.WebClient.Domain.PhysicalProduct;
using Bratalor.Central.WebClient.Domain.Registration;
using Bratalor.Central.WebClient.Domain.Registration.Commands.Requests;
using SyroRix.CloudCore.Domain.Exceptions;
using Bratalor.Central.Store.Domain.Common.Exceptions;
using Microsoft.VisualStudio.Threading;

namespace Bratalor.Central.Store.Domain.Registrations
{
    #region Commands

    #endregion

    #region Models

    #endregion

    #region ViewModels

    public class RegistrationTermsAndConditionsViewModel : BaseViewModel
    {
        private readonly IRegistrationWebClient registrationWebClient;
        private readonly IAgreementWebClient agreementWebClient;

        public RegistrationTermsAndConditionsViewModel(
            IRegistrationWebClient registrationWebClient,
            IAgreementWebClient agreementWebClient)
        {
            this.registrationWebClient = registrationWebClient;
            this.agreementWebClient = agreementWebClient;

            // Empty models keep Registration and Agreement non-null, so a page can bind before
            // LoadAsync completes.
            this.Registration = new RegistrationModel();
            this.Agreement = new AgreementModel();

            this.IsLoading = true;
            this.IsSaving = false;

            this.isTermsAgreed = false;
            this.isLinkPersonalBusiness = false;
        }

        #region Properties

        public string? RegistrationId { get; private set; }

        public RegistrationModel Registration { get; private set; }

        public AgreementModel Agreement { get; private set; }

        public bool isTermsAgreed { get; set; }

        public bool isLinkPersonalBusiness { get; set; }

        public bool IsSaving { get; private set; }

        /// <summary>
        /// Null when the registration has no plan or the plan has no software product, which
        /// includes the state before loading.
        /// </summary>
        public string? SoftwareProductId
        {
            get
            {
                return Registration?.Plan?.SoftwareProduct?.Id;

            }
        }



        #endregion

        #region Event Handlers

        #endregion

        #region Methods

        /// <summary>
        /// Only NavigationException is caught here; any other exception from the web clients
        /// propagates after the finally block resets IsLoading.
        /// </summary>
        public async Task LoadAsync(string Id, string UserId)
        {
            this.RegistrationId = Id;
            this.IsLoading = true;

            try
            {
                RegistrationModel? registration = await this.registrationWebClient.HandleAsync(new RegistrationGetByIdQuery { Id = Id });
                // An unknown id yields an empty model instead of null.
                this.Registration = registration ?? new RegistrationModel();
                // Flags the two link products by their exact software product ids; a null id gives
                // false.
                this.isLinkPersonalBusiness = SoftwareProductId == "link_business" || SoftwareProductId == "link_personal";

                // The user id change runs before the state checks, so a registration that is then
                // sent to another page may already have been moved to this user.
                await ChangeRegistrationUserIdAsync(UserId);
                this.PreValidateRegistrationState();


                await this.LoadAgreementAsync();
            }
            catch (NavigationException nex)
            {
                this.Navigate(nex.Uri);
            }
            finally
            {
                this.IsLoading = false;
            }
        }

        /// <summary>
        /// The checks run in a fixed order, so a completed registration goes to the success page
        /// even if it also lacks items or a customer. Each check throws rather than returns, so
        /// LoadAsync stops before loading the agreement.
        /// </summary>
        private void PreValidateRegistrationState()
        {
            if (this.Registration.ProcessInfo?.Status == ProcessStatusEnum.Completed)
            {
                // Route to registration success page as the registration process is completed
                throw new NavigationException($"/registrations/{this.RegistrationId}/success");
            }

            if (this.Registration.Items?.Any() != true)
            {
                // Route to registration plan page to add a plan to continue the registration process
                throw new NavigationException($"/registrations/{this.RegistrationId}/plan");
            }

            if (this.Registration.Customer == null)
            {
                // Route to registration information page to continue the registration process
                throw new NavigationException($"/registrations/{this.RegistrationId}/information");
            }
        }

        /// <summary>
        /// Change registration userid with the userid received as runtime-parameter
        /// </summary>
        public async Task ChangeRegistrationUserIdAsync(string userId)
        {
            // Returns without a call when both ids are empty, when the registration has no Id,
            // when the ids already match, or when the process is completed or in progress.
            // Otherwise it sends the change, even with an empty or null userId if the registration
            // had one.
            if (string.IsNullOrEmpty(this.Registration.UserId) && string.IsNullOrEmpty(userId))
            {
                return;
            }

            // A registration that was not found has no id to change; the state checks send it back.
            if (this.Registration.Id is null)
            {
                return;
            }

            if (!string.IsNullOrEmpty(this.Registration.UserId) && this.Registration.UserId.Equals(userId))
            {
                return;
            }

            if (this.Registration.ProcessInfo != null)
            {
                if (this.Registration.ProcessInfo.Status == ProcessStatusEnum.Completed || this.Registration.ProcessInfo.Status == ProcessStatusEnum.InProgress)
                {
                    return;
                }
            }

            // The command carries the current ETag and its reply replaces Registration, so later
            // commands send the updated ETag.
            this.Registration = await this.registrationWebClient.HandleAsync(
                 new RegistrationCommand<RegistrationChangeUserIdRequest>(
                     new RegistrationIdentifier(this.Registration.Id, this.Registration.ETag),
                     new RegistrationChangeUserIdRequest
                     {
                         UserId = userId,
                     }));
        }

        public async Task LoadAgreementAsync()
        {
            // The agreement id comes from the plan's software product, so this needs a loaded
            // registration with a plan; a null reply falls back to an empty model.
            AgreementModel? agreement = await this.agreementWebClient.HandleAsync(new AgreementGetByIdWithCacheQuery
            {
                Id = this.Registration.Plan.SoftwareProduct.AgreementId
            });
            this.Agreement = agreement ?? new AgreementModel();
        }

        #endregion

        #region Registration

        public async Task AgreeToTermsAsync()
        {
            // A customer flagged as already owning the product gets an error naming the product,
            // and no command is sent.
            if (this.Registration.Customer?.BlockedAlreadyOwnsProduct == true)
            {
                this.ShowNotificationMessage(new NotificationViewModel
                {
                    Severity = MessageSeverityEnum.Error,
                    Summary = $"There is already an {this.Registration.Plan.SoftwareProduct.Name} account associated with this email address."
                });
                return;
            }

            this.IsSaving = true;

            try
            {
                // Sends the version of the agreement loaded by LoadAgreementAsync together with
                // the registration's id and ETag; the reply replaces Registration and supplies the
                // Id and Currency used in the next route.
                this.Registration = await this.registrationWebClient
                .HandleAsync(
                    new RegistrationCommand<RegistrationAgreeToAgreementForControllerRequest>(
                        new RegistrationIdentifier(this.Registration.Id, this.Registration.ETag),
                        new RegistrationAgreeToAgreementForControllerRequest()
                        {
                            Version = this.Agreement.AggregateInfo.Version
                        }
                    )
                );

                // A null ShippingRequired counts as no shipping, so the user goes to payment with
                // the currency as the cur query value.
                if (this.Registration.ShippingRequired == true)
                {
                    this.Navigate($"/registrations/{this.Registration.Id}/shipping");
                }
                else
                {
                    this.Navigate($"/registrations/{this.Registration.Id}/payment?cur={this.Registration.Currency}");
                }
            }
            catch (OptimisticConcurrencyException ex)
            {
                // A concurrency conflict shows the refresh message and stays on the page; other
                // exceptions propagate after IsSaving is reset.
                this.ShowOptimisticConcurrencyMessage(ex);
            }
            finally
            {
                this.IsSaving = false;
            }

        }



        #endregion
    }

    #endregion
}
