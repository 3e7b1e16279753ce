/*
 * Backs a plan-selection page for a registration, which is either an existing registration loaded
 * by id or an unsaved preview that the server prices from a software product, add-ons and a
 * promotion. LoadAsync must run first: it fills Registration and copies its product, library,
 * add-ons, currency and promotion into page properties, then loads libraries, physical products
 * and currencies and narrows the libraries by the promotion. Later calls change the plan, the
 * items or the currency, recalculating totals locally or replacing Registration with the server's
 * copy. Saving either creates the registration or sends an items change and then a plan change,
 * and afterwards navigates to its information page.
 */
using System.Text.Json;
using Bratalor.Central.Cloud.Domain.Common.Models;
using Bratalor.Central.Cloud.Domain.Currency.Models;
using Bratalor.Central.Cloud.Domain.Currency.Queries;
using Bratalor.Central.Cloud.Domain.PhysicalProduct.Models;
using Bratalor.Central.Cloud.Domain.PhysicalProduct.Queries;
using Bratalor.Central.Cloud.Domain.Promotion.Models;
using Bratalor.Central.Cloud.Domain.Registration.Commands;
using Bratalor.Central.Cloud.Domain.Registration.Commands.Requests;
using Bratalor.Central.Cloud.Domain.Registration.Models;
using Bratalor.Central.Cloud.Domain.Registration.Queries;
using Bratalor.Central.Cloud.Domain.SoftwareProduct.Models;
using Bratalor.Central.Cloud.Domain.SoftwareProduct.Queries;
using Bratalor.Central.Cloud.Domain.Subscription.Models;
using Bratalor.Central.Store.Domain.Common;
using Bratalor.Central.Store.Domain.Common.Exceptions;
using Bratalor.Central.Store.Domain.Common.Extensions;
using Bratalor.Central.Store.Domain.Common.Models;
using Bratalor.Central.WebClient.Domain.Currency;
using Bratalor.Central.WebClient.Domain.PhysicalProduct;
using Bratalor.Central.WebClient.Domain.Promotion;
using Bratalor.Central.WebClient.Domain.Registration;
using Bratalor.Central.WebClient.Domain.SoftwareProduct;
using SyroRix.CloudCore.Domain.Exceptions;

namespace Bratalor.Central.Store.Domain.Registrations;

public class RegistrationPlanPageViewModel : BaseViewModel
{
    /// <summary>
    /// Each web client is used only through HandleAsync with a query or command object, and the
    /// result replaces page state instead of being merged into it.
    /// </summary>
    private readonly ICurrencyWebClient currencyWebClient;

    private readonly IPromotionWebClient promotionWebClient;

    private readonly IRegistrationWebClient registrationWebClient;

    private readonly IPhysicalProductWebClient physicalProductWebClient;

    private readonly ISoftwareProductWebClient softwareProductWebClient;

    public RegistrationPlanPageViewModel(
        ISoftwareProductWebClient softwareProductWebClient,
        IRegistrationWebClient registrationWebClient,
        ICurrencyWebClient currencyWebClient,
        IPhysicalProductWebClient physicalProductWebClient,
        IPromotionWebClient promotionWebClient)
    {
        this.currencyWebClient = currencyWebClient;
        this.promotionWebClient = promotionWebClient;
        this.registrationWebClient = registrationWebClient;
        this.physicalProductWebClient = physicalProductWebClient;
        this.softwareProductWebClient = softwareProductWebClient;

        // Every collection and model starts non-null, so members such as IsProductLibraryRequired
        // and AllowMonthlySubscription can be read before LoadAsync completes without null checks
        // on these objects.
        this.SelectedAddOnIds = new List<string>();
        this.Currencies = new List<CurrencyModel>();
        this.Registration = new RegistrationModel();
        this.SoftwareProduct = new SoftwareProductModel();
        this.PromotionDetails = new PromotionWithDetailsModel();

        // This default only reaches the server in the first preview request built by LoadAsync,
        // because LoadAsync then replaces Currency with the currency of the returned registration.
        this.Currency = "USD";

        this.IsBusy = false;
        this.IsSaving = false;
        // IsLoading starts true so the page shows its loading state until LoadAsync clears it in
        // its finally block.
        this.IsLoading = true;
        this.IsValidPromotion = false;
        this.IsProductLibrarySelected = true;
    }

    /// <summary>
    /// Either the server copy of a saved registration or an unsaved preview; many methods below
    /// edit its Plan and Items in place to reprice the page without a server call.
    /// </summary>
    public RegistrationModel Registration { get; private set; }

    public SoftwareProductModel SoftwareProduct { get; private set; }

    public PromotionWithDetailsModel PromotionDetails { get; private set; }

    /// <summary>
    /// Stays null until LoadAsync loads it, and is then narrowed by one of the two library filters.
    /// </summary>
    public IEnumerable<SoftwareProductLibraryModel> SoftwareProductLibraries { get; private set; }

    public IEnumerable<PhysicalProductWithDetailsModel> PhysicalProducts { get; private set; }

    public IEnumerable<CurrencyModel> Currencies { get; set; }

    /// <summary>
    /// A null value means the page works on a preview, so saving creates a registration and
    /// currency or user changes rebuild the preview instead of changing a stored registration.
    /// </summary>
    public string RegistrationId { get; set; }

    public string SoftwareProductId { get; set; }

    public string PromotionId { get; set; }

    /// <summary>
    /// Holds the add-on ids of the current plan; an empty list means no add-ons, and
    /// CreateRegistrationAsync sends null in that case.
    /// </summary>
    public IEnumerable<string> SelectedAddOnIds { get; private set; }

    public string SelectedProductLibrary { get; set; }

    /// <summary>
    /// SaveRegistrationAsync sets this to false when a library is required but none is chosen, so
    /// the page can flag the missing choice; nothing in the class sets it back to true.
    /// </summary>
    public bool IsProductLibrarySelected { get; private set; }

    public bool IsProductLibraryRequired
    {
        get
        {
            // Only add-ons the plan has selected count. A product without an add-on list yields
            // null, and the null-coalescing below turns that into false.
            var selectedAddons = this.SoftwareProduct.Addons?
                .Where(addon => this.SelectedAddOnIds.Contains(addon.Id))
                .ToList();

            return this.SoftwareProduct.LibraryRequired ||
                   (selectedAddons?.Any(addon => addon.LibraryRequired) ?? false);
        }
    }

    public string Currency { get; set; }

    public bool IsSaving { get; private set; }

    public bool IsBusy { get; private set; }

    public bool IsValidPromotion { get; private set; }

    /// <summary>
    /// The product's monthly price plus every selected recurring add-on; the yearly price below
    /// leaves the add-ons out, matching UpdateRegistrationPlanPrices.
    /// </summary>
    public decimal MonthlySubscriptionPrice { get; private set; }

    public decimal YearlySubscriptionPrice { get; private set; }

    /// <summary>
    /// The referral values are set only when LoadAsync builds a preview, and
    /// CreateRegistrationAsync sends them with the new registration.
    /// </summary>
    public string ReferralCode { get; private set; }

    public string ReferralFirstName { get; private set; }

    public string ReferralLastName { get; private set; }

    public string ReferralEmail { get; private set; }

    public string ReferralPhone { get; private set; }

    /// <summary>
    /// Input arrives as raw strings, with addonIds comma-separated. Any failure, including the
    /// argument checks below, is caught, shown as a notification and not rethrown, so the caller
    /// cannot tell success from failure by an exception.
    /// </summary>
    public async Task LoadAsync(
        string id,
        string softwareProductId,
        string promotionId,
        string addonIds,
        string userId,
        string referralCode,
        string referralFirstName,
        string referralLastName,
        string referralEmail,
        string referralPhone)
    {
        try
        {
            this.IsLoading = true;

            // One of the two ids is needed. With an id the registration is loaded, and otherwise a
            // preview is built from the software product id.
            if (string.IsNullOrEmpty(id) && string.IsNullOrEmpty(softwareProductId))
            {
                throw new ArgumentException(
                    "Registration ID or Software Product ID is required",
                    nameof(softwareProductId));
            }

            // A referral code and referral contact details are mutually exclusive; for example, a
            // code together with a referral email is rejected before any server call.
            if (!string.IsNullOrEmpty(referralCode))
            {
                if (!string.IsNullOrEmpty(referralFirstName) ||
                    !string.IsNullOrEmpty(referralLastName) ||
                    !string.IsNullOrEmpty(referralEmail) ||
                    !string.IsNullOrEmpty(referralPhone))
                {
                    throw new ArgumentException("Referral Code cannnot be used along with Referral Information");
                }
            }

            // Because && binds tighter than ||, this fails when exactly one of first and last name
            // is given; both or neither pass. Email and phone need no name.
            if (!string.IsNullOrEmpty(referralFirstName) && string.IsNullOrEmpty(referralLastName) ||
                string.IsNullOrEmpty(referralFirstName) && !string.IsNullOrEmpty(referralLastName))
            {
                throw new ArgumentException("Referral First Name and Last Name are required");
            }

            this.RegistrationId = id;

            if (this.RegistrationId != null)
            {
                // A saved registration keeps its stored currency, plan and promotion, so the
                // promotion and add-on arguments are ignored on this branch.
                this.Registration = await this.registrationWebClient.HandleAsync(
                    new RegistrationGetByIdQuery
                    {
                        Id = this.RegistrationId
                    });
            }
            else
            {
                // The referral data is only kept for a new registration and is sent later by
                // CreateRegistrationAsync.
                this.ReferralCode = referralCode;
                this.ReferralFirstName = referralFirstName;
                this.ReferralLastName = referralLastName;
                this.ReferralEmail = referralEmail;
                this.ReferralPhone = referralPhone;

                // The server prices the preview. The payment frequency is left null here, and the
                // promotion branch further down picks one through ChangeSelectedPlan.
                this.Registration = await this.registrationWebClient.HandleAsync(
                    new RegistrationCommand<RegistrationCreatePreviewRequest>(
                        new RegistrationIdentifier(),
                        new RegistrationCreatePreviewRequest
                        {
                            Currency = this.Currency,
                            Plan = new RegistrationCreatePreviewPlanRequest
                            {
                                SoftwareProductId = softwareProductId,
                                PaymentFrequency = null,
                                AddonIds = addonIds?.Split(",").Select(id => id.Trim()) ??
                                           new List<string>()
                            },
                            IsDemo = false,
                            Items = null,
                            PromotionId = promotionId
                        }));
            }

            // The page state is copied from the server's answer instead of the arguments, so a
            // loaded registration's own product, library, add-ons and currency win.
            this.SoftwareProductId = this.Registration.Plan.SoftwareProduct.Id;
            this.PromotionId = this.Registration.Promotion?.Promotion?.Id;
            this.SoftwareProduct = this.Registration.Plan.SoftwareProduct;
            this.SelectedProductLibrary = this.Registration.Plan.LibraryName;
            this.SelectedAddOnIds = this.Registration.Plan.AddonIds ?? new List<string>();
            this.Currency = this.Registration.Currency;

            this.PromotionDetails = this.Registration.Promotion;

            // This must follow the assignments above, because the monthly price adds the selected
            // add-ons from SelectedAddOnIds.
            this.SetSubscriptionPrices();

            // The user change may replace Registration with a new server copy; it runs before the
            // loads that follow because they depend only on SoftwareProductId and Currency.
            await this.ChangeRegistrationUserIdAsync(userId);

            // Both loads query by SoftwareProductId, and the physical products also by Currency,
            // so they must run after those values are taken from the registration.
            await this.LoadSoftwareProductLibrariesAsync();
            await this.LoadPhysicalProductAddonsAsync();

            this.Currencies = await this.currencyWebClient.HandleAsync(new CurrencyGetAllFromCacheQuery());

            // The check needs SoftwareProductId and the loaded libraries. An invalid promotion
            // clears PromotionDetails, so only the valid branch reads PromotionDetails.Promotion.
            this.ValidatePromotion();
            if (this.IsValidPromotion)
            {
                this.FilterLibrariesForPromotion();

                // With a valid promotion, monthly is preferred when allowed and otherwise yearly;
                // the plan prices and registration totals are recalculated locally by
                // ChangeSelectedPlan.
                if (this.AllowMonthlySubscription())
                {
                    this.ChangeSelectedPlan(SubscriptionPaymentFrequencyEnum.Monthly);
                }
                else
                {
                    this.ChangeSelectedPlan(SubscriptionPaymentFrequencyEnum.Yearly);
                }
            }
            else
            {
                this.FilterLibrariesForNoPromotion();
            }
        }
        catch (Exception ex)
        {
            // The server marks known failures with an "Error" entry in the exception data; only an
            // inactive promotion gets its own warning, and every other failure shows the generic
            // error.
            var dataReader = new ExceptionDataReader(ex.Data);
            if (dataReader.ContainsKey("Error") && dataReader.GetValue<string>("Error") == "RegistrationPromotionInactive")
            {
                this.ShowNotificationMessage(new NotificationViewModel
                {
                    Detail = "This promotion is no longer active.",
                    LogMessage = ex.ToString(),
                    Severity = MessageSeverityEnum.Warning
                });
            }
            else
            {
                this.ShowNotificationMessage(new NotificationViewModel
                {
                    Detail = "Unable to load the page.",
                    LogMessage = ex.ToString(),
                    Severity = MessageSeverityEnum.Error
                });
            }
        }
        finally
        {
            this.IsLoading = false;
        }
    }

    /// <summary>
    /// Recalculates the plan locally after a frequency change. Yearly takes the product's year
    /// price, or 0 when it has none, and ignores add-ons; monthly adds the recurring add-ons to the
    /// month price. A frequency that is neither gives a subscription price of 0.
    /// </summary>
    private void UpdateRegistrationPlanPrices()
    {
        decimal subscriptionPrice = 0;
        if (this.Registration.Plan.PaymentFrequency == SubscriptionPaymentFrequencyEnum.Yearly)
        {
            subscriptionPrice += this.Registration.Plan.SoftwareProduct.Subscription.YearPrice.GetValueOrDefault();
        }
        else if (this.Registration.Plan.PaymentFrequency == SubscriptionPaymentFrequencyEnum.Monthly)
        {
            subscriptionPrice += this.Registration.Plan.SoftwareProduct.Subscription.MonthPrice;
            subscriptionPrice += this.GetAddonsMonthlySubscriptionTotal();
        }

        this.Registration.Plan.SubscriptionPrice = subscriptionPrice;

        // Example: yearly price 200, hand cradle included at 50 and a setup price of 25 give an
        // initial price of 75 and a plan total of 275. A missing cradle or setup counts as 0.
        decimal initialPrice = 0;
        if (this.Registration.Plan.IncludeHandCradle)
        {
            initialPrice = this.Registration.Plan.SoftwareProduct.HandCradle?.Price ?? 0;
        }
        initialPrice += this.Registration.Plan.SoftwareProduct.Setup?.Price ?? 0;

        this.Registration.Plan.InitialPrice = initialPrice;
        this.Registration.Plan.Total = this.Registration.Plan.SubscriptionPrice + this.Registration.Plan.InitialPrice;
    }

    /// <summary>
    /// Sums the price of each selected add-on that is recurring; one-off add-ons are never part of
    /// the subscription. For example, selected recurring add-ons at 5 and 3 give 8.
    /// </summary>
    private decimal GetAddonsMonthlySubscriptionTotal()
    {
        decimal addonsMonthlySubscriptionPrice = 0;
        if (this.SelectedAddOnIds != null &&
            this.SelectedAddOnIds.Any() &&
            this.Registration.Plan.SoftwareProduct.Addons != null)
        {
            var reocurringAddons = this.Registration.Plan.SoftwareProduct.Addons
                .Where(addon => addon.IsReoccurring)
                .Where(addon => this.SelectedAddOnIds.Contains(addon.Id))
                .ToList();
            foreach (var addon in reocurringAddons)
            {
                addonsMonthlySubscriptionPrice += addon.Price;
            }
        }

        return addonsMonthlySubscriptionPrice;
    }

    /// <summary>
    /// These are the two prices shown for choosing a frequency. For a month price of 20 and
    /// recurring add-ons of 5 and 3, monthly is 28, and yearly is the year price, or 0 when none is
    /// set.
    /// </summary>
    private void SetSubscriptionPrices()
    {
        this.YearlySubscriptionPrice = this.Registration.Plan.SoftwareProduct.Subscription.YearPrice.GetValueOrDefault();
        this.MonthlySubscriptionPrice = this.Registration.Plan.SoftwareProduct.Subscription.MonthPrice;
        this.MonthlySubscriptionPrice += this.GetAddonsMonthlySubscriptionTotal();
    }

    /// <summary>
    /// Example: item totals 30 and 20 and a plan total of 275 give a subtotal of 325; shipping 10,
    /// tax 5 and discount 15 then give a total of 325. Missing items, plan, shipping or tax count
    /// as 0.
    /// </summary>
    private void UpdateRegistrationTotals()
    {
        this.Registration.Subtotal =
            (this.Registration.Items?.Sum(i => i.Total) ?? 0) + (this.Registration.Plan?.Total ?? 0);
        this.Registration.Total = this.Registration.Subtotal +
                                  (this.Registration.Shipping?.Method?.Price ?? 0) +
                                  (this.Registration.Tax ?? 0) -
                                  this.Registration.Discount;
    }

    /// <summary>
    /// Nothing changes when both ids are empty, when they are equal, or while the registration is
    /// processing or queued. A saved registration is changed on the server and replaced by its
    /// answer; a preview only has its UserId set locally.
    /// </summary>
    public async Task ChangeRegistrationUserIdAsync(string userId)
    {
        if (string.IsNullOrEmpty(this.Registration.UserId) && string.IsNullOrEmpty(userId))
        {
            return;
        }

        // Equals is only called on a non-empty stored id, so a null userId against a stored id
        // falls through and clears the user.
        if (!string.IsNullOrEmpty(this.Registration.UserId) &&
            this.Registration.UserId.Equals(userId))
        {
            return;
        }

        var status = this.Registration.ProcessInfo?.Status;
        if (status == ProcessStatusEnum.Processing || status == ProcessStatusEnum.Queued)
        {
            return;
        }

        if (this.RegistrationId != null)
        {
            // The ETag from the current copy is sent with the change, and the returned
            // registration carries the new one for later commands.
            this.Registration = await this.registrationWebClient.HandleAsync(
                new RegistrationCommand<RegistrationChangeUserIdRequest>(
                    new RegistrationIdentifier(this.Registration.Id, this.Registration.ETag),
                    new RegistrationChangeUserIdRequest
                    {
                        UserId = userId
                    }));
        }
        else
        {
            this.Registration.UserId = userId;
        }
    }

    /// <summary>
    /// Only ChangeCurrencyAsync calls this, to reload the product with prices in the new currency;
    /// a null result becomes an empty product, so the page keeps working with no subscription or
    /// add-ons.
    /// </summary>
    private async Task LoadSoftwareProductAsync()
    {
        var softwareProduct = await this.softwareProductWebClient.HandleAsync(new SoftwareProductGetByIdFromCacheQuery
        {
            Id = this.SoftwareProductId,
            Currency = this.Currency
        });

        this.SoftwareProduct = softwareProduct ?? new SoftwareProductModel();
    }

    private async Task LoadSoftwareProductLibrariesAsync()
    {
        var librariesResult = await this.softwareProductWebClient.HandleAsync(
            new SoftwareProductGetAllLibrariesFromCacheQuery
            {
                Id = this.SoftwareProductId
            });

        // A null result becomes an empty list, so the filters and the single-library
        // auto-selection below work on an empty list.
        this.SoftwareProductLibraries = librariesResult ?? new List<SoftwareProductLibraryModel>();
    }

    /// <summary>
    /// A promotion is valid only when it exists, is active and lists the current software product
    /// id. Otherwise both IsValidPromotion and PromotionDetails are cleared, which the library
    /// filters and the subscription checks rely on.
    /// </summary>
    private void ValidatePromotion()
    {
        if (this.PromotionDetails?.Promotion is null ||
            !this.PromotionDetails.Promotion.Active ||
            !this.PromotionDetails.Promotion.SoftwareProductIds.Contains(this.SoftwareProductId))
        {
            this.IsValidPromotion = false;
            this.PromotionDetails = null;
        }
        else
        {
            this.IsValidPromotion = true;
        }
    }

    private void FilterLibrariesForNoPromotion()
    {
        if (this.SoftwareProductLibraries is null)
        {
            return;
        }

        // Without a promotion every library marked as promotion-only is hidden.
        this.SoftwareProductLibraries = this.SoftwareProductLibraries.Where(library => !library.OnlyShowWithPromotion).ToList();
    }

    /// <summary>
    /// Runs only with a valid promotion, so PromotionDetails.Promotion is not null here. The
    /// promotion's list of library names for the current product, when not empty, keeps only
    /// libraries with those names and becomes the set of allowed promotion-only names.
    /// </summary>
    private void FilterLibrariesForPromotion()
    {
        if (this.SoftwareProductLibraries is null)
        {
            return;
        }

        var promoLibraryNamesHashSet = new HashSet<string>();

        // Each product id must also appear in the promotion's product ids; the link_business and
        // link_personal ids share one list of names.
        if (this.SoftwareProductId == "balance" && this.PromotionDetails.Promotion.SoftwareProductIds.Contains("balance"))
        {
            if (this.PromotionDetails.Promotion.BalanceLibraryNames != null && this.PromotionDetails.Promotion.BalanceLibraryNames.Any())
            {
                var balanceLibraryNamesHashSet = this.PromotionDetails.Promotion.BalanceLibraryNames.ToHashSet();

                promoLibraryNamesHashSet.UnionWith(balanceLibraryNamesHashSet);
                this.SoftwareProductLibraries = this.SoftwareProductLibraries.Where(library => balanceLibraryNamesHashSet.Contains(library.Name)).ToList();
            }
        }
        else if (this.SoftwareProductId == "compass2" && this.PromotionDetails.Promotion.SoftwareProductIds.Contains("compass2"))
        {
            if (this.PromotionDetails.Promotion.Compass2LibraryNames != null && this.PromotionDetails.Promotion.Compass2LibraryNames.Any())
            {
                var compass2LibraryNamesHashSet = this.PromotionDetails.Promotion.Compass2LibraryNames.ToHashSet();

                promoLibraryNamesHashSet.UnionWith(compass2LibraryNamesHashSet);
                this.SoftwareProductLibraries = this.SoftwareProductLibraries.Where(library => compass2LibraryNamesHashSet.Contains(library.Name)).ToList();
            }
        }
        else if (this.SoftwareProductId == "compass5" && this.PromotionDetails.Promotion.SoftwareProductIds.Contains("compass5"))
        {
            if (this.PromotionDetails.Promotion.Compass5LibraryNames != null && this.PromotionDetails.Promotion.Compass5LibraryNames.Any())
            {
                var compass5LibraryNamesHashSet = this.PromotionDetails.Promotion.Compass5LibraryNames.ToHashSet();

                promoLibraryNamesHashSet.UnionWith(compass5LibraryNamesHashSet);
                this.SoftwareProductLibraries = this.SoftwareProductLibraries.Where(library => compass5LibraryNamesHashSet.Contains(library.Name)).ToList();
            }
        }
        else if (this.SoftwareProductId == "link_business" && this.PromotionDetails.Promotion.SoftwareProductIds.Contains("link_business") ||
                 this.SoftwareProductId == "link_personal" && this.PromotionDetails.Promotion.SoftwareProductIds.Contains("link_personal"))
        {
            if (this.PromotionDetails.Promotion.LucidLibraryNames != null && this.PromotionDetails.Promotion.LucidLibraryNames.Any())
            {
                var lucidLibraryNamesHashSet = this.PromotionDetails.Promotion.LucidLibraryNames.ToHashSet();

                promoLibraryNamesHashSet.UnionWith(lucidLibraryNamesHashSet);
                this.SoftwareProductLibraries = this.SoftwareProductLibraries.Where(library => lucidLibraryNamesHashSet.Contains(library.Name)).ToList();
            }
        }

        // Promotion-only libraries whose names the promotion does not list are then removed.
        // Example: libraries A and B promotion-only and C normal, with no name list for the
        // product, leave only C; with a list {A, C}, the first filter already kept A and C and
        // nothing more is removed.
        var promoLibraryNames = this.SoftwareProductLibraries
            .Where(l => l.OnlyShowWithPromotion).Select(l => l.Name).ToHashSet();

        var promoOnlyWithNoPromoLibraryNameHashSet = promoLibraryNames.Except(promoLibraryNamesHashSet).ToHashSet();

        this.SoftwareProductLibraries = this.SoftwareProductLibraries.Where(library => !promoOnlyWithNoPromoLibraryNameHashSet.Contains(library.Name)).ToList();

        // When exactly one library remains it becomes the selection, which also satisfies the
        // library check in SaveRegistrationAsync.
        if (this.SoftwareProductLibraries.Count() == 1)
        {
            this.SelectedProductLibrary = this.SoftwareProductLibraries.First().Name;
        }
    }

    /// <summary>
    /// Loads the physical products offered with the current software product, priced in Currency; a
    /// null result becomes an empty list, which UpdateItemQuantity searches by product id.
    /// </summary>
    public async Task LoadPhysicalProductAddonsAsync()
    {
        var physicalProductsResult = await this.physicalProductWebClient.HandleAsync(new PhysicalProductGetAllWithDetailsFromCacheQuery
        {
            SoftwareProductId = SoftwareProductId,
            Currency = this.Currency,
            InternalOnly = false
        });

        this.PhysicalProducts = physicalProductsResult ?? new List<PhysicalProductWithDetailsModel>();
    }

    /// <summary>
    /// Gives the names of the selected add-ons found in the product, comma-separated, or null when
    /// the product has no add-ons.
    /// </summary>
    public string GetAddOnNames() =>
        this.SoftwareProduct.Addons?.Where(addon => this.SelectedAddOnIds.Contains(addon.Id))
            .Select(addon => addon.Name)
            .ConvertToCommaSeperatedValues();

    /// <summary>
    /// Returns 0 when there is no registration, no items or no item with that id; SingleOrDefault
    /// throws if two items share the id.
    /// </summary>
    public int GetItemQuantity(string id) =>
        this.Registration?.Items?.SingleOrDefault(x => x.Id == id)?.Quantity ?? 0;

    /// <summary>
    /// The physical products and the software product are reloaded in the new currency before the
    /// registration itself. No exception is caught here, but IsBusy is always reset.
    /// </summary>
    public async Task ChangeCurrencyAsync(string currency)
    {
        try
        {
            this.IsBusy = true;
            this.Currency = currency;

            await this.LoadPhysicalProductAddonsAsync();
            await this.LoadSoftwareProductAsync();

            if (this.RegistrationId != null)
            {
                // A saved registration is repriced on the server through a currency change that
                // carries its ETag.
                this.Registration = await this.registrationWebClient.HandleAsync(
                    new RegistrationCommand<RegistrationChangeCurrencyRequest>(
                        new RegistrationIdentifier(this.Registration.Id, this.Registration.ETag),
                        new RegistrationChangeCurrencyRequest
                        {
                            Currency = this.Currency
                        }));
            }
            else
            {
                // A preview is rebuilt in the new currency with the current frequency, add-ons,
                // items and promotion id, so the page choices survive the change.
                this.Registration = await this.registrationWebClient.HandleAsync(
                    new RegistrationCommand<RegistrationCreatePreviewRequest>(
                        new RegistrationIdentifier(),
                        new RegistrationCreatePreviewRequest
                        {
                            Currency = this.Currency,
                            Plan = new RegistrationCreatePreviewPlanRequest
                            {
                                SoftwareProductId = this.SoftwareProductId,
                                PaymentFrequency = this.Registration.Plan.PaymentFrequency,
                                AddonIds = this.SelectedAddOnIds
                            },
                            IsDemo = false,
                            Items = this.Registration.Items?.Select(i => new RegistrationItemCreateRequest { Id = i.Id, Quantity = i.Quantity }),
                            PromotionId = this.PromotionId
                        }));
            }

            // Recomputes the displayed prices from the product inside the new registration, so
            // they appear in the new currency.
            this.SetSubscriptionPrices();
        }
        finally
        {
            this.IsBusy = false;
        }
    }

    /// <summary>
    /// Each item total is unit price times quantity, for example 15 times 2 giving 30.
    /// UpdateItemQuantity calls this before UpdateRegistrationTotals so the subtotal uses fresh
    /// totals.
    /// </summary>
    private void UpdateRegistrationItemTotals()
    {
        if (this.Registration.Items is null || !this.Registration.Items.Any())
        {
            return;
        }

        foreach (var item in this.Registration.Items)
        {
            item.Total = item.Price * item.Quantity;
        }
    }

    /// <summary>
    /// Sets each item's price from the matching loaded physical product and leaves items with no
    /// match unchanged; PhysicalProducts must have been loaded first.
    /// </summary>
    private void UpdateRegistrationItemPrices()
    {
        if (this.Registration.Items is null || !this.Registration.Items.Any())
        {
            return;
        }

        foreach (var item in this.Registration.Items)
        {
            var physicalProduct = this.PhysicalProducts.FirstOrDefault(addon => addon.PhysicalProduct.Id == item.Id);
            if (physicalProduct is not null)
            {
                item.Price = physicalProduct.Component.Price.Value;
            }
        }
    }

    /// <summary>
    /// The frequency is only set locally; the plan price and then the totals are recalculated in
    /// that order, because the totals read the plan total.
    /// </summary>
    public void ChangeSelectedPlan(SubscriptionPaymentFrequencyEnum paymentFrequency)
    {
        this.Registration.Plan.PaymentFrequency = paymentFrequency;

        this.UpdateRegistrationPlanPrices();
        this.UpdateRegistrationTotals();
    }

    /// <summary>
    /// Monthly needs a subscription, and under a valid promotion it also needs the promotion's
    /// permission; with no promotion id or an invalid promotion it is allowed.
    /// </summary>
    public bool AllowMonthlySubscription()
    {
        if (this.SoftwareProduct.Subscription is not null)
        {
            if (string.IsNullOrEmpty(this.PromotionId) || !this.IsValidPromotion ||
                (this.IsValidPromotion && this.PromotionDetails.Promotion.AllowMonthlySubscription))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Yearly follows the same promotion rule as monthly and also needs the product to define a
    /// year price.
    /// </summary>
    public bool AllowYearlySubscription()
    {
        if (this.SoftwareProduct.Subscription is not null)
        {
            if (this.SoftwareProduct.Subscription.YearPrice.HasValue)
            {
                if (string.IsNullOrEmpty(this.PromotionId) || !this.IsValidPromotion ||
                    (this.IsValidPromotion && this.PromotionDetails.Promotion.AllowYearlySubscription))
                {
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// A quantity of 0 removes an existing item and is ignored for a new one; a new item is added
    /// from the loaded physical products. Negative quantities are rejected. Items is replaced with
    /// a new list, never changed in place.
    /// </summary>
    public void UpdateItemQuantity(string physicalProductId, int quantity)
    {
        // Negative values throw before anything changes.
        if (quantity < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(quantity));
        }

        var existingItem = this.Registration.Items?.SingleOrDefault(item => item.Id == physicalProductId);

        if (existingItem != null)
        {
            if (quantity == 0)
            {
                var items = new List<RegistrationItemModel>(Registration.Items);

                items.Remove(existingItem);

                this.Registration.Items = items;
            }
            else
            {
                existingItem.Quantity = quantity;
            }
        }
        else if (quantity > 0)
        {
            // The id must match a loaded physical product, because the new item takes its id,
            // price and name from that product.
            var physicalProduct = this.PhysicalProducts.SingleOrDefault(pp => pp.PhysicalProduct.Id == physicalProductId);
            var item = new RegistrationItemModel
            {
                Id = physicalProduct.PhysicalProduct.Id,
                Quantity = quantity,
                Price = physicalProduct.Component.Price.Value,
                Name = physicalProduct.Component.Name
            };
            var items = new List<RegistrationItemModel>();
            if (this.Registration.Items != null && this.Registration.Items.Any())
            {
                items = new List<RegistrationItemModel>(this.Registration.Items);
            }

            items.Add(item);

            this.Registration.Items = items;
        }

        // Totals are recalculated locally and DataChanged signals the page; nothing is sent to the
        // server until the registration is saved.
        this.UpdateRegistrationItemTotals();
        this.UpdateRegistrationTotals();

        this.DataChanged();
    }

    /// <summary>
    /// When a library is required and none is chosen, saving stops without a server call and only
    /// marks the selection as missing. Otherwise a preview is created and a saved registration has
    /// its items and plan changed.
    /// </summary>
    public async Task SaveRegistrationAsync()
    {
        if (this.IsProductLibraryRequired && string.IsNullOrEmpty(this.SelectedProductLibrary))
        {
            this.IsProductLibrarySelected = false;

            return;
        }

        if (this.RegistrationId is null)
        {
            await this.CreateRegistrationAsync();
        }
        else
        {
            await this.ChangeItemsAndPlanAsync();
        }
    }

    public async Task CreateRegistrationAsync()
    {
        // IsSaving stays set for the whole call and is cleared in the finally block, even when an
        // exception other than the two caught below escapes.
        this.IsSaving = true;

        try
        {
            var items = this.Registration.Items?.Select(i => new RegistrationItemCreateRequest { Id = i.Id, Quantity = i.Quantity });

            var plan = new RegistrationCreatePlanRequest
            {
                SoftwareProductId = this.SoftwareProductId,
                PaymentFrequency = this.Registration.Plan.PaymentFrequency,
                LibraryName = this.SelectedProductLibrary,
                AddonIds = this.SelectedAddOnIds != null && this.SelectedAddOnIds.Any()
                    ? this.SelectedAddOnIds
                    : null
            };

            var requestData = new RegistrationCreateRequest
            {
                UserId = this.Registration.UserId,
                Currency = this.Currency,
                Items = items,
                Plan = plan,
                PromotionId = this.IsValidPromotion ? this.PromotionId : null
            };

            // LoadAsync allows only a referral code or referral details, so at most one of the two
            // blocks below is normally filled.
            if (!string.IsNullOrEmpty(this.ReferralCode))
            {
                requestData.ReferralCode = this.ReferralCode;
            }
            if (!string.IsNullOrEmpty(this.ReferralFirstName) && !string.IsNullOrEmpty(this.ReferralLastName))
            {
                requestData.Referral = new RegistrationReferralCreateRequest
                {
                    Name = new PersonNameSummaryModel
                    {
                        FirstName = this.ReferralFirstName,
                        LastName = this.ReferralLastName
                    },
                    Email = this.ReferralEmail,
                    Phone = this.ReferralPhone
                };
            }

            this.Registration = await this.registrationWebClient.HandleAsync(
                new RegistrationCommand<RegistrationCreateRequest>(
                    new RegistrationIdentifier(),
                    requestData));

            // Navigation uses the id of the registration returned by the create command.
            this.Navigate($"/registrations/{this.Registration.Id}/information");
        }
        catch (InvalidOperationException ex) when (new ExceptionDataReader(ex.Data).HasError("BlockedAlreadyOwnsProduct"))
        {
            this.ShowNotificationMessage(new NotificationViewModel
            {
                Severity = MessageSeverityEnum.Error,
                LogMessage = ex.ToString(),
                Summary = this.SoftwareProductId == "link_business" || this.SoftwareProductId == "link_personal" ?
                    "There is already a BRATALOR Link subscription associated with this email address." :
                    $"There is already a {this.Registration.Plan.SoftwareProduct.Name} account associated with this email address."
            });
        }
        catch (ArgumentException ex) when (new ExceptionDataReader(ex.Data).ContainsKey("InvalidReferralCode"))
        {
            this.ShowNotificationMessage(new NotificationViewModel
            {
                Severity = MessageSeverityEnum.Error,
                LogMessage = ex.ToString(),
                Summary = "Invalid Referral Code."
            });
        }
        finally
        {
            this.IsSaving = false;
        }
    }

    /// <summary>
    /// Items are sent before the plan, and each call replaces Registration, so the plan change uses
    /// the ETag returned by the items change and the payment frequency the page showed before it.
    /// A concurrency conflict in either change shows its message and keeps the page open.
    /// </summary>
    public async Task ChangeItemsAndPlanAsync()
    {
        // The frequency is read before the items change because that call replaces Registration
        // with the server's copy.
        var paymentFrequency = this.Registration.Plan.PaymentFrequency;
        // With Items null no items change is sent, and only the plan is changed.
        if (this.Registration.Items != null)
        {
            if (!await this.ChangeItemsAsync())
            {
                return;
            }

            this.Registration.Plan.PaymentFrequency = paymentFrequency;
        }

        if (!await this.ChangePlanAsync())
        {
            return;
        }

        this.Navigate($"/registrations/{this.Registration.Id}/information");
    }

    /// <summary>
    /// Returns true after the server accepts the change and replaces Registration; a concurrency
    /// conflict shows a message and returns false. The add-ons are taken from the plan of the
    /// current Registration, not from SelectedAddOnIds.
    /// </summary>
    public async Task<bool> ChangePlanAsync()
    {
        this.IsSaving = true;

        try
        {
            this.Registration = await this.registrationWebClient.HandleAsync(
                new RegistrationCommand<RegistrationChangePlanRequest>(
                    new RegistrationIdentifier(this.Registration.Id, this.Registration.ETag),
                    new RegistrationChangePlanRequest
                    {
                        PaymentFrequency = this.Registration.Plan.PaymentFrequency,
                        LibraryName = this.SelectedProductLibrary,
                        AddonIds = this.Registration.Plan.AddonIds
                    }));
            return true;
        }
        catch (OptimisticConcurrencyException ex)
        {
            this.ShowOptimisticConcurrencyMessage(ex);
            return false;
        }
        finally
        {
            this.IsSaving = false;
        }
    }

    /// <summary>
    /// Sends the whole item list as ids and quantities, so the server's list is replaced as a
    /// whole. It returns false on a concurrency conflict, and Items must not be null.
    /// </summary>
    public async Task<bool> ChangeItemsAsync()
    {
        this.IsSaving = true;

        try
        {
            var itemsRequests = this.Registration.Items.Select(i => new RegistrationItemCreateRequest { Id = i.Id, Quantity = i.Quantity });
            this.Registration = await this.registrationWebClient.HandleAsync(
                new RegistrationCommand<RegistrationChangeItemsRequest>(
                    new RegistrationIdentifier(this.Registration.Id, this.Registration.ETag),
                    new RegistrationChangeItemsRequest
                    {
                        Items = itemsRequests
                    }));
            return true;
        }
        catch (OptimisticConcurrencyException ex)
        {
            this.ShowOptimisticConcurrencyMessage(ex);
            return false;
        }
        finally
        {
            this.IsSaving = false;
        }
    }
}
