// Stands in for the registration part of the outside package Bratalor.Central.Cloud.Domain (and
// the one request of Bratalor.Central.WebClient.Domain that a page sends): only the members that
// the library and the back end's replacement use.
using Bratalor.Address.Domain.Common.Models;
using Bratalor.Central.Cloud.Domain.Common.Models;
using Bratalor.Central.Cloud.Domain.Customer.Models;
using Bratalor.Central.Cloud.Domain.Promotion.Models;
using Bratalor.Central.Cloud.Domain.ShippingMethod.Models;
using Bratalor.Central.Cloud.Domain.SoftwareProduct.Models;
using Bratalor.Central.Cloud.Domain.Subscription.Models;

namespace Bratalor.Central.Cloud.Domain.Registration.Commands
{
    /// <summary>
    /// The empty identifier creates a registration; the other names a saved one and the ETag it
    /// was read with.
    /// </summary>
    public class RegistrationIdentifier
    {
        public RegistrationIdentifier()
        {
        }

        public RegistrationIdentifier(string id, string eTag)
        {
            Id = id;
            ETag = eTag;
        }

        public string Id { get; }
        public string ETag { get; }
    }

    public class RegistrationCommand<TRequest>
    {
        public RegistrationCommand(RegistrationIdentifier identifier, TRequest request)
        {
            Identifier = identifier;
            Request = request;
        }

        public RegistrationIdentifier Identifier { get; }
        public TRequest Request { get; }
    }
}

namespace Bratalor.Central.Cloud.Domain.Registration.Commands.Requests
{
    public class RegistrationCreatePreviewRequest
    {
        public string Currency { get; set; }
        public RegistrationCreatePreviewPlanRequest Plan { get; set; }
        public bool IsDemo { get; set; }
        public IEnumerable<RegistrationItemCreateRequest> Items { get; set; }
        public string PromotionId { get; set; }
    }

    public class RegistrationCreatePreviewPlanRequest
    {
        public string SoftwareProductId { get; set; }
        public SubscriptionPaymentFrequencyEnum? PaymentFrequency { get; set; }
        public IEnumerable<string> AddonIds { get; set; }
    }

    public class RegistrationCreateRequest
    {
        public string UserId { get; set; }
        public string Currency { get; set; }
        public IEnumerable<RegistrationItemCreateRequest> Items { get; set; }
        public RegistrationCreatePlanRequest Plan { get; set; }
        public string PromotionId { get; set; }
        public string ReferralCode { get; set; }
        public RegistrationReferralCreateRequest Referral { get; set; }
    }

    public class RegistrationCreatePlanRequest
    {
        public string SoftwareProductId { get; set; }
        public SubscriptionPaymentFrequencyEnum PaymentFrequency { get; set; }
        public string LibraryName { get; set; }
        public IEnumerable<string> AddonIds { get; set; }
    }

    public class RegistrationReferralCreateRequest
    {
        public PersonNameSummaryModel Name { get; set; }
        public string Email { get; set; }
        public string Phone { get; set; }
    }

    public class RegistrationItemCreateRequest
    {
        public string Id { get; set; }
        public int Quantity { get; set; }
    }

    public class RegistrationChangeCurrencyRequest
    {
        public string Currency { get; set; }
    }

    public class RegistrationChangeUserIdRequest
    {
        public string UserId { get; set; }
    }

    public class RegistrationChangePlanRequest
    {
        public SubscriptionPaymentFrequencyEnum PaymentFrequency { get; set; }
        public string LibraryName { get; set; }
        public IEnumerable<string> AddonIds { get; set; }
    }

    public class RegistrationChangeItemsRequest
    {
        public IEnumerable<RegistrationItemCreateRequest> Items { get; set; }
    }

    public class RegistrationChangeCustomerRequest
    {
        public PersonNameSummaryModel Name { get; set; }
        public string Email { get; set; }
        public string Phone { get; set; }
        public DateModel DateOfBirth { get; set; }
        public GenderEnum? Gender { get; set; }
        public string TimeZoneId { get; set; }
        public CustomerMetadataMedicalCredentialsModel MedicalCredentials { get; set; }
    }

    public class RegistrationChangePasswordRequest
    {
        public string Password { get; set; }
    }

    public class RegistrationChangeReferralRequest
    {
        public RegistrationReferralCreateRequest Referral { get; set; }
    }

    public class RegistrationChangeReferralWithReferralCodeRequest
    {
        public string ReferralCode { get; set; }
    }

    public class RegistrationRemoveReferralRequest
    {
    }

    public class RegistrationChangeShippingRequest
    {
        public string MethodId { get; set; }
        public StreetAddressModel Address { get; set; }
        public string Addressee { get; set; }
        public string Phone { get; set; }
        public string HandCradleSerialNumber { get; set; }
    }

    public class RegistrationChangePaymentTokenErrorRequest
    {
        public string Error { get; set; }
    }

    public class RegistrationProcessRequest
    {
        public string PaymentProfileId { get; set; }
        public string PaymentToken { get; set; }
    }

    public class RegistrationRefreshPricesRequest
    {
    }
}

namespace Bratalor.Central.WebClient.Domain.Registration.Commands.Requests
{
    public class RegistrationAgreeToAgreementForControllerRequest
    {
        public int Version { get; set; }
    }
}

namespace Bratalor.Central.Cloud.Domain.Registration.Models
{
    public class RegistrationModel
    {
        public string Id { get; set; }
        public string ETag { get; set; }
        public string UserId { get; set; }
        public string UserEmail { get; set; }
        public string Currency { get; set; }
        public RegistrationPlanModel Plan { get; set; }
        public IEnumerable<RegistrationItemModel> Items { get; set; }
        public RegistrationCustomerModel Customer { get; set; }
        public RegistrationAgreementModel Agreement { get; set; }
        public bool ShippingRequired { get; set; }
        public RegistrationShippingModel Shipping { get; set; }
        public ProcessInfoModel ProcessInfo { get; set; }
        public PromotionWithDetailsModel Promotion { get; set; }
        public RegistrationReferralModel Referral { get; set; }
        public decimal Subtotal { get; set; }
        public decimal? Tax { get; set; }
        public decimal Discount { get; set; }
        public decimal Total { get; set; }
    }

    public class RegistrationPlanModel
    {
        public SoftwareProductModel SoftwareProduct { get; set; }
        public SubscriptionPaymentFrequencyEnum PaymentFrequency { get; set; }
        public string LibraryName { get; set; }
        public IEnumerable<string> AddonIds { get; set; }
        public bool IncludeHandCradle { get; set; }
        public bool LibraryRequiresMedicalCredentials { get; set; }
        public decimal SubscriptionPrice { get; set; }
        public decimal InitialPrice { get; set; }
        public decimal Total { get; set; }
    }

    public class RegistrationItemModel
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public int Quantity { get; set; }
        public decimal Price { get; set; }
        public decimal Total { get; set; }
    }

    public class RegistrationCustomerModel
    {
        public PersonNameSummaryModel Name { get; set; }
        public string Email { get; set; }
        public string Phone { get; set; }
        public GenderEnum? Gender { get; set; }
        public DateModel DateOfBirth { get; set; }
        public CustomerMetadataMedicalCredentialsModel MedicalCredentials { get; set; }
        public bool BlockedAlreadyOwnsProduct { get; set; }
    }

    /// <summary>
    /// The agreement version that the customer agreed to.
    /// </summary>
    public class RegistrationAgreementModel
    {
        public int Version { get; set; }
    }

    public class RegistrationShippingModel
    {
        public string Addressee { get; set; }
        public string Phone { get; set; }
        public StreetAddressModel Address { get; set; }
        public ShippingMethodSummaryModel Method { get; set; }
        public string HandCradleSerialNumber { get; set; }
    }

    public class RegistrationReferralModel
    {
        public RegistrationReferralSourceEnum Source { get; set; }
        public PersonNameSummaryModel Name { get; set; }
        public string Email { get; set; }
        public string Phone { get; set; }
        public string ReferralCode { get; set; }
    }

    public enum RegistrationReferralSourceEnum
    {
        Customer,
        ReferralCode,
    }
}

namespace Bratalor.Central.Cloud.Domain.Registration.Queries
{
    public class RegistrationGetByIdQuery
    {
        public string Id { get; set; }
    }

    public class RegistrationGetEmailAvailableQuery
    {
        public string Email { get; set; }
    }
}
