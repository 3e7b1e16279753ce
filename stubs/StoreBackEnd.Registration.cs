// The subscription registrations of the store's back end's replacement (StoreBackEnd.cs), with the
// software products, libraries, agreements and medical credentials they are made from.
using Bratalor.Central.Cloud.Domain.Agreement.Models;
using Bratalor.Central.Cloud.Domain.Agreement.Queries;
using Bratalor.Central.Cloud.Domain.Common.Models;
using Bratalor.Central.Cloud.Domain.Common.Validators;
using Bratalor.Central.Cloud.Domain.Customer.Models;
using Bratalor.Central.Cloud.Domain.Customer.Queries;
using Bratalor.Central.Cloud.Domain.Promotion.Models;
using Bratalor.Central.Cloud.Domain.Registration.Commands;
using Bratalor.Central.Cloud.Domain.Registration.Commands.Requests;
using Bratalor.Central.Cloud.Domain.Registration.Models;
using Bratalor.Central.Cloud.Domain.Registration.Queries;
using Bratalor.Central.Cloud.Domain.SoftwareProduct.Models;
using Bratalor.Central.Cloud.Domain.SoftwareProduct.Queries;
using Bratalor.Central.Cloud.Domain.Subscription.Models;
using Bratalor.Central.WebClient.Domain.Agreement;
using Bratalor.Central.WebClient.Domain.Customer;
using Bratalor.Central.WebClient.Domain.Promotion;
using Bratalor.Central.WebClient.Domain.Registration;
using Bratalor.Central.WebClient.Domain.Registration.Commands.Requests;
using Bratalor.Central.WebClient.Domain.SoftwareProduct;
using Bratalor.Chargify.Domain.Common.Exceptions;
using SyroRix.CloudCore.Domain;

namespace Stubs;

public partial class StoreBackEnd :
    IAgreementWebClient,
    ICustomerWebClient,
    IPromotionWebClient,
    ISoftwareProductWebClient,
    IRegistrationWebClient
{
    private readonly Dictionary<string, RegistrationModel> registrations = new();

    /// <summary>
    /// The sign-in service is not rebuilt: a password is only recorded as set.
    /// </summary>
    private readonly HashSet<string> registrationsWithPassword = new();

    public Task<AgreementModel> HandleAsync(AgreementGetByIdWithCacheQuery query) => Answer(Agreements.GetValueOrDefault(query.Id ?? ""));

    public Task<IEnumerable<MedicalCredentialModel>> HandleAsync(CustomerGetAllMedicalCredentialsFromCacheQuery query) => Answer<IEnumerable<MedicalCredentialModel>>(MedicalCredentials);

    public Task<SoftwareProductModel> HandleAsync(SoftwareProductGetByIdFromCacheQuery query) =>
        Answer(SoftwareProducts.SingleOrDefault(p => p.Id == query.Id)?.ToModel(query.Currency ?? ""));

    public Task<IEnumerable<SoftwareProductLibraryModel>> HandleAsync(SoftwareProductGetAllLibrariesFromCacheQuery query) =>
        Answer((Libraries.GetValueOrDefault(query.Id ?? "") ?? new List<CatalogueLibrary>())
            .Select(l => new SoftwareProductLibraryModel { Name = l.Name, OnlyShowWithPromotion = l.OnlyShowWithPromotion }));

    public Task<RegistrationModel> HandleAsync(RegistrationGetByIdQuery query) => Answer(registrations.GetValueOrDefault(query.Id ?? ""));

    public Task<EmailAvailableModel> HandleAsync(RegistrationGetEmailAvailableQuery query) => Task.FromResult(EmailAvailable(query.Email));

    public Task<RegistrationModel> HandleAsync<TRequest>(RegistrationCommand<TRequest> command)
    {
        switch (command.Request)
        {
            case RegistrationCreatePreviewRequest preview:
                return Answer(NewRegistration(preview.Currency, preview.Plan.SoftwareProductId, preview.Plan.PaymentFrequency ?? SubscriptionPaymentFrequencyEnum.Monthly,
                    null, preview.Plan.AddonIds, preview.Items, preview.PromotionId));
            case RegistrationCreateRequest create:
                return Task.FromResult(Save(Create(create)));
        }

        var registration = FindForChange(registrations, command.Identifier.Id, command.Identifier.ETag, r => r.ETag, "Registration");
        var product = RequireSoftwareProduct(registration.Plan.SoftwareProduct.Id);
        switch (command.Request)
        {
            case RegistrationChangeCurrencyRequest request:
                registration.Currency = RequireCurrency(request.Currency);
                break;
            case RegistrationChangeUserIdRequest request:
                registration.UserId = request.UserId;
                registration.UserEmail = FindUser(request.UserId)?.Email;
                break;
            case RegistrationChangePlanRequest request:
                registration.Plan.PaymentFrequency = request.PaymentFrequency;
                registration.Plan.LibraryName = request.LibraryName;
                registration.Plan.AddonIds = request.AddonIds?.ToList();
                break;
            case RegistrationChangeItemsRequest request:
                registration.Items = request.Items?.Select(i => new RegistrationItemModel { Id = i.Id, Quantity = i.Quantity }).ToList();
                break;
            case RegistrationChangeCustomerRequest request:
                CheckAge(product, request.DateOfBirth);
                registration.Customer = new RegistrationCustomerModel
                {
                    Name = request.Name,
                    Email = request.Email,
                    Phone = request.Phone,
                    Gender = request.Gender,
                    DateOfBirth = request.DateOfBirth,
                    MedicalCredentials = request.MedicalCredentials,
                    BlockedAlreadyOwnsProduct = Users.Any(u => string.Equals(u.Email, request.Email, StringComparison.OrdinalIgnoreCase) && u.SoftwareProductIds.Contains(product.Id)),
                };
                break;
            case RegistrationChangePasswordRequest request:
                RequiredStringValidator.Validate(request.Password, nameof(request.Password));
                registrationsWithPassword.Add(registration.Id);
                break;
            case RegistrationChangeReferralRequest request:
                registration.Referral = CustomerReferral(request.Referral);
                break;
            case RegistrationChangeReferralWithReferralCodeRequest request:
                registration.Referral = new RegistrationReferralModel { Source = RegistrationReferralSourceEnum.Customer, ReferralCode = RequireReferralCode(request.ReferralCode) };
                break;
            case RegistrationRemoveReferralRequest:
                registration.Referral = null;
                break;
            case RegistrationAgreeToAgreementForControllerRequest request:
                if (Agreements.GetValueOrDefault(product.AgreementId)?.AggregateInfo.Version != request.Version)
                {
                    throw new ArgumentException($"Version {request.Version} is not the current agreement.", nameof(request));
                }

                registration.Agreement = new RegistrationAgreementModel { Version = request.Version };
                break;
            case RegistrationChangeShippingRequest request:
                registration.Shipping = new RegistrationShippingModel
                {
                    Addressee = request.Addressee,
                    Phone = request.Phone,
                    Address = request.Address,
                    Method = RequireShippingMethod(request.MethodId, registration.Currency,
                        m => m.ForRegistration && (!m.PickUp || registration.Promotion?.Promotion?.AllowPickUp == true)),
                    HandCradleSerialNumber = request.HandCradleSerialNumber == null ? null : HandCradleSerialNumberValidator.NormalizeAndValidate(request.HandCradleSerialNumber),
                };
                break;
            case RegistrationRefreshPricesRequest:
                break;
            case RegistrationChangePaymentTokenErrorRequest request:
                registration.ProcessInfo ??= new ProcessInfoModel { Status = ProcessStatusEnum.Pending };
                registration.ProcessInfo.Error = request.Error;
                break;
            case RegistrationProcessRequest request:
                Process(registration, product, request);
                break;
            default:
                throw new NotSupportedException($"{typeof(TRequest).Name} is not a registration command.");
        }

        PriceRegistration(registration);
        return Task.FromResult(Save(registration));
    }

    private RegistrationModel Create(RegistrationCreateRequest request)
    {
        var registration = NewRegistration(request.Currency, request.Plan.SoftwareProductId, request.Plan.PaymentFrequency,
            request.Plan.LibraryName, request.Plan.AddonIds, request.Items, request.PromotionId);
        registration.Id = NewTag();
        var user = FindUser(request.UserId);
        registration.UserId = request.UserId;
        registration.UserEmail = user?.Email;

        if (user?.SoftwareProductIds.Contains(registration.Plan.SoftwareProduct.Id) == true)
        {
            throw Rejected("BlockedAlreadyOwnsProduct", "The user already owns this software product.");
        }

        if (!string.IsNullOrEmpty(request.ReferralCode))
        {
            registration.Referral = new RegistrationReferralModel { Source = RegistrationReferralSourceEnum.ReferralCode, ReferralCode = RequireReferralCode(request.ReferralCode) };
        }
        else if (request.Referral != null)
        {
            registration.Referral = CustomerReferral(request.Referral);
        }

        return registration;
    }

    /// <summary>
    /// A priced registration, not yet saved: a preview, or the start of a created one.
    /// </summary>
    private RegistrationModel NewRegistration(string currency, string softwareProductId, SubscriptionPaymentFrequencyEnum paymentFrequency,
        string libraryName, IEnumerable<string> addonIds, IEnumerable<RegistrationItemCreateRequest> items, string promotionId)
    {
        var product = RequireSoftwareProduct(softwareProductId);
        var registration = new RegistrationModel
        {
            Currency = RequireCurrency(currency),
            Plan = new RegistrationPlanModel
            {
                SoftwareProduct = new SoftwareProductModel { Id = product.Id },
                PaymentFrequency = paymentFrequency,
                LibraryName = libraryName,
                AddonIds = addonIds?.ToList(),
            },
            Items = items?.Select(i => new RegistrationItemModel { Id = i.Id, Quantity = i.Quantity }).ToList(),
        };

        if (!string.IsNullOrEmpty(promotionId))
        {
            var promotion = Promotions.SingleOrDefault(p => p.Id == promotionId) ?? throw new ArgumentException($"Unknown promotion {promotionId}.", nameof(promotionId));
            if (!promotion.Active)
            {
                throw Rejected("RegistrationPromotionInactive", $"Promotion {promotionId} is not active.");
            }

            registration.Promotion = new PromotionWithDetailsModel { Promotion = Copy(promotion) };
        }

        PriceRegistration(registration);
        return registration;
    }

    /// <summary>
    /// Prices the plan and the items from the catalogue in the registration's currency. The
    /// subscription is the year price, or the month price with the chosen recurring add-ons; the
    /// initial price is the hand cradle and the setup; Subtotal adds the items to the plan and
    /// Total adds shipping (there is no tax and no discount).
    /// </summary>
    private void PriceRegistration(RegistrationModel registration)
    {
        var product = RequireSoftwareProduct(registration.Plan.SoftwareProduct.Id);
        var plan = registration.Plan;
        var model = product.ToModel(registration.Currency);
        plan.SoftwareProduct = model;

        var addonIds = plan.AddonIds ?? Enumerable.Empty<string>();
        var unknownAddon = addonIds.FirstOrDefault(id => model.Addons.All(a => a.Id != id));
        if (unknownAddon != null)
        {
            throw new ArgumentException($"Unknown add-on {unknownAddon}.", nameof(addonIds));
        }

        CatalogueLibrary library = null;
        if (!string.IsNullOrEmpty(plan.LibraryName))
        {
            library = Libraries.GetValueOrDefault(product.Id)?.SingleOrDefault(l => l.Name == plan.LibraryName)
                ?? throw new ArgumentException($"Unknown library {plan.LibraryName}.", nameof(plan.LibraryName));
        }

        plan.LibraryRequiresMedicalCredentials = library?.RequiresMedicalCredentials ?? false;
        plan.IncludeHandCradle = model.HandCradle != null;
        plan.SubscriptionPrice = plan.PaymentFrequency == SubscriptionPaymentFrequencyEnum.Yearly
            ? model.Subscription.YearPrice.GetValueOrDefault()
            : model.Subscription.MonthPrice + model.Addons.Where(a => a.IsReoccurring && addonIds.Contains(a.Id)).Sum(a => a.Price);
        plan.InitialPrice = (model.HandCradle?.Price ?? 0) + (model.Setup?.Price ?? 0);
        plan.Total = plan.SubscriptionPrice + plan.InitialPrice;

        foreach (var item in registration.Items ?? Enumerable.Empty<RegistrationItemModel>())
        {
            var physicalProduct = RequireProduct(item.Id);
            item.Name = physicalProduct.Name;
            item.Price = PriceIn(physicalProduct.Prices, registration.Currency, physicalProduct.Name);
            item.Total = item.Price * item.Quantity;
        }

        if (registration.Shipping?.Method != null)
        {
            RepriceShippingMethod(registration.Shipping.Method, registration.Currency);
        }

        registration.ShippingRequired = registration.Items?.Any() == true || plan.IncludeHandCradle;
        registration.Tax = null;
        registration.Discount = 0;
        registration.Subtotal = (registration.Items?.Sum(i => i.Total) ?? 0) + plan.Total;
        registration.Total = registration.Subtotal + (registration.Shipping?.Method?.Price ?? 0);
    }

    private void Process(RegistrationModel registration, CatalogueSoftwareProduct product, RegistrationProcessRequest request)
    {
        if (registration.ProcessInfo?.Status == ProcessStatusEnum.Processed || registration.Customer == null || registration.Agreement == null
            || (registration.ShippingRequired && registration.Shipping == null)
            || (string.IsNullOrEmpty(registration.UserId) && !registrationsWithPassword.Contains(registration.Id)))
        {
            throw new InvalidOperationException("The registration is not ready to be processed.");
        }

        var promotionId = registration.Promotion?.Promotion?.Id;
        if (promotionId != null && Promotions.SingleOrDefault(p => p.Id == promotionId)?.Active != true)
        {
            throw Rejected("RegistrationPromotionExpired", $"Promotion {promotionId} has expired.");
        }

        var repriced = Copy(registration);
        PriceRegistration(repriced);
        if (repriced.Total != registration.Total)
        {
            throw Rejected("RegistrationPricesChanged", "The prices have changed since the registration was priced.");
        }

        CheckAge(product, registration.Customer.DateOfBirth);

        try
        {
            Charge(registration.UserId, request.PaymentProfileId, request.PaymentToken, registration.Total, registration.Currency);
        }
        catch (PaymentRequiredWithStrongCustomerAuthenticationException exception)
        {
            registration.ProcessInfo = PendingAuthentication(exception);
            Save(registration);
            throw;
        }

        registration.ProcessInfo = new ProcessInfoModel { Status = ProcessStatusEnum.Processed };
    }

    private static void CheckAge(CatalogueSoftwareProduct product, DateModel dateOfBirth)
    {
        if (product.MinimumAge == null || dateOfBirth == null)
        {
            return;
        }

        var today = DateTime.UtcNow.Date;
        var age = today.Year - dateOfBirth.Year;
        if (today < new DateTime(dateOfBirth.Year, dateOfBirth.Month, dateOfBirth.Day).AddYears(age))
        {
            age--;
        }

        if (age < product.MinimumAge)
        {
            var exception = Rejected("RegistrationAgeRequirement", $"{product.Name} needs an age of at least {product.MinimumAge}.");
            exception.Data["MinimumAge"] = product.MinimumAge.Value.ToString();
            throw exception;
        }
    }

    private static RegistrationReferralModel CustomerReferral(RegistrationReferralCreateRequest referral) => new RegistrationReferralModel
    {
        Source = RegistrationReferralSourceEnum.Customer,
        Name = referral.Name,
        Email = referral.Email,
        Phone = referral.Phone,
    };

    private string RequireReferralCode(string referralCode)
    {
        if (!ReferralCodes.Contains(referralCode))
        {
            var exception = new ArgumentException($"Unknown referral code {referralCode}.", nameof(referralCode));
            exception.Data["InvalidReferralCode"] = referralCode;
            throw exception;
        }

        return referralCode;
    }

    private CatalogueSoftwareProduct RequireSoftwareProduct(string id) =>
        SoftwareProducts.SingleOrDefault(p => p.Id == id) ?? throw new ArgumentException($"Unknown software product {id}.", nameof(id));

    /// <summary>
    /// A refusal that the view models read by its "Error" entry.
    /// </summary>
    private static InvalidOperationException Rejected(string error, string message)
    {
        var exception = new InvalidOperationException(message);
        exception.Data["Error"] = error;
        return exception;
    }

    private RegistrationModel Save(RegistrationModel registration)
    {
        registration.ETag = NewTag();
        registrations[registration.Id] = Copy(registration);
        return Copy(registration);
    }
}
