/*
 * Loads a registration by id for the success page and tells whether its product needs activation.
 * LoadAsync swaps a missing result for an empty model and clears IsLoading even when the request
 * fails. It catches nothing, so errors reach the caller.
 */
using System.Threading.Tasks;
using Bratalor.Central.Cloud.Domain.Registration.Models;
using Bratalor.Central.Cloud.Domain.Registration.Queries;
using Bratalor.Central.Store.Domain.Common;
using Bratalor.Central.WebClient.Domain.Registration;

namespace Bratalor.Central.Store.Domain.Registrations
{
    public class RegistrationSuccessPageViewModel : BaseViewModel
    {
        readonly IRegistrationWebClient registrationWebClient;

        public RegistrationSuccessPageViewModel(IRegistrationWebClient registrationWebClient)
        {
            this.registrationWebClient = registrationWebClient;

            Registration = new RegistrationModel();

            IsLoading = true;
        }

        public string RegistrationId { get; private set; }

        public RegistrationModel Registration { get; private set; }

        public string SoftwareProductId
        {
            get
            {
                return Registration?.Plan?.SoftwareProduct?.Id;
            }
        }
        #region Methods
        
        /// <summary>
        /// Registration Details Loading
        /// </summary>
        public async Task LoadAsync(string id)
        {
            RegistrationId = id;

            IsLoading = true;
            try
            {
                var query = new RegistrationGetByIdQuery
                {
                    Id = id
                };

                var model = await registrationWebClient.HandleAsync(query);
                Registration = model ?? new RegistrationModel();
            }
            finally
            {
                IsLoading = false;
            }
        }

        public bool IsActivationRequiredForSoftwareProduct
        {
            get
            {
                // The comparisons ignore case. For example, SystemId "PRO" with Id "insights"
                // gives false, while SystemId "Compass" with any other Id gives true. This reads
                // Plan and SoftwareProduct without null checks, so it needs a loaded registration.
                return (Registration.Plan.SoftwareProduct.SystemId.ToLower() == "pro" ||
                        Registration.Plan.SoftwareProduct.SystemId.ToLower() == "compass") &&
                       (Registration.Plan.SoftwareProduct.Id.ToLower() != "link_business" &&
                        Registration.Plan.SoftwareProduct.Id.ToLower() != "link_personal" &&
                        Registration.Plan.SoftwareProduct.Id.ToLower() != "insights");
            }
        }

        #endregion
    }
}
