/*
 * Drives the registration view models through their steps against the in-memory back end, with one
 * test class per step: plan, account information, terms, shipping, payment and success. Each test
 * builds a fresh StoreHarness and reaches its step through the harness's chained helpers. It then
 * acts on the page and checks three things: the navigations and notifications the page raised, and
 * what the back end stored, read back with a RegistrationGetByIdQuery. Each helper saves one step
 * before the next page loads, so every later test relies on the earlier steps passing with the
 * harness's sample data.
 */
using Bratalor.Central.Cloud.Domain.Common.Models;
using Bratalor.Central.Cloud.Domain.Registration.Commands;
using Bratalor.Central.Cloud.Domain.Registration.Commands.Requests;
using Bratalor.Central.Cloud.Domain.Registration.Models;
using Bratalor.Central.Cloud.Domain.Registration.Queries;
using Bratalor.Central.Cloud.Domain.Subscription.Models;
using Bratalor.Central.Store.Domain.Common.Exceptions;
using Bratalor.Central.Store.Domain.Common.Models;
using Bratalor.Central.Store.Domain.Registrations;
using Stubs;
using Xunit;

namespace Store.Domain.Tests;

/// <summary>
/// Tests for the plan step. Most of them work on an unsaved preview, and only some go on to save
/// it.
/// </summary>
public class RegistrationPlanPageTests
{
    /// <summary>
    /// Loads a plan page for a registration that has no id yet and returns it with its harness, so
    /// the tests can read what it raised. The last four LoadAsync arguments are null in every call
    /// made here.
    /// </summary>
    private static async Task<(StoreHarness Store, RegistrationPlanPageViewModel Page)> PreviewAsync(
        string softwareProductId = "balance", string promotionId = null, string addonIds = null, string userId = null, string referralCode = null)
    {
        var store = new StoreHarness();
        var page = store.PlanPage();
        await page.LoadAsync(null, softwareProductId, promotionId, addonIds, userId, referralCode, null, null, null, null);
        return (store, page);
    }

    /// <summary>
    /// Reads the stored registration back from the back end, so the assertions see what the save
    /// wrote rather than the page's own copy.
    /// </summary>
    private static Task<RegistrationModel> SavedAsync(StoreHarness store, string id) => store.BackEnd.HandleAsync(new RegistrationGetByIdQuery { Id = id });

    [Fact]
    public async Task Load_previews_the_plan_with_its_add_ons()
    {
        var (store, page) = await PreviewAsync(addonIds: "reports, coaching");

        // A preview is not saved, so it has no id yet.
        Assert.Null(page.Registration.Id);
        Assert.Equal("Reports, Coaching", page.GetAddOnNames());
        // Both frequency prices are shown side by side. The total of 88 matches neither of them,
        // so the total is checked on its own.
        Assert.Equal((28m, 200m), (page.MonthlySubscriptionPrice, page.YearlySubscriptionPrice));
        Assert.Equal(88m, page.Registration.Total);
        Assert.Equal(new[] { "Balance Standard" }, page.SoftwareProductLibraries.Select(l => l.Name));
        // The order is checked as well. hand-cradle comes first, and it is the product
        // RegisteredPlanAsync takes with First().
        Assert.Equal(new[] { "hand-cradle", "sensor-pad" }, page.PhysicalProducts.Select(p => p.PhysicalProduct.Id));
        // The add-on list "reports, coaching" has a space after its comma and still raises no
        // notification.
        Assert.Empty(store.Notifications);
    }

    [Fact]
    public async Task A_valid_promotion_narrows_the_libraries_and_chooses_the_frequency()
    {
        var (_, page) = await PreviewAsync(promotionId: "spring");

        // With the spring promotion, the page picks the promo library and the yearly plan by
        // itself, and afterwards only yearly billing is allowed.
        Assert.True(page.IsValidPromotion);
        Assert.Equal("Balance Promo", page.SelectedProductLibrary);
        Assert.Equal(SubscriptionPaymentFrequencyEnum.Yearly, page.Registration.Plan.PaymentFrequency);
        Assert.Equal(260m, page.Registration.Total);
        Assert.False(page.AllowMonthlySubscription());
        Assert.True(page.AllowYearlySubscription());
    }

    [Fact]
    public async Task Frequencies_without_a_promotion_follow_the_products_prices()
    {
        // Without a promotion, compass2's prices allow monthly billing only.
        var (_, page) = await PreviewAsync("compass2");

        Assert.True(page.AllowMonthlySubscription());
        Assert.False(page.AllowYearlySubscription());
    }

    [Fact]
    public async Task An_inactive_promotion_or_a_referral_code_with_referral_details_is_refused()
    {
        var (store, _) = await PreviewAsync(promotionId: "autumn");
        // An inactive promotion does not throw. It raises one warning-severity notification.
        var warning = Assert.Single(store.Notifications);
        Assert.Equal(("This promotion is no longer active.", MessageSeverityEnum.Warning), (warning.Detail, warning.Severity));

        // The second page shares the harness, so its notification is added to the same list, and
        // the newest one is read with Last.
        var page = store.PlanPage();
        // A referral code passed together with referrer names makes the whole load fail with a
        // generic message.
        await page.LoadAsync(null, "balance", null, null, null, "FRIEND-2026", "Bob", "Ray", null, null);
        Assert.Equal("Unable to load the page.", store.Notifications.Last().Detail);
    }

    [Fact]
    public async Task Changing_the_plan_reprices_monthly_with_recurring_add_ons_or_yearly()
    {
        var (_, page) = await PreviewAsync(addonIds: "reports,library-pack");

        // Switching the frequency reprices the page at once, without a reload. The plan goes to
        // yearly first and then back to monthly.
        page.ChangeSelectedPlan(SubscriptionPaymentFrequencyEnum.Yearly);
        Assert.Equal(260m, page.Registration.Total);

        page.ChangeSelectedPlan(SubscriptionPaymentFrequencyEnum.Monthly);
        // Back on monthly, both the plan's SubscriptionPrice and the total are set again.
        Assert.Equal(25m, page.Registration.Plan.SubscriptionPrice);
        Assert.Equal(85m, page.Registration.Total);
    }

    [Fact]
    public async Task Changing_currency_reprices_the_preview()
    {
        var (_, page) = await PreviewAsync(addonIds: "reports");

        // A currency change gets its prices from the back end, which is why it is awaited.
        await page.ChangeCurrencyAsync("EUR");

        Assert.Equal(("EUR", 22.5m), (page.Registration.Currency, page.MonthlySubscriptionPrice));
        Assert.Equal(76.5m, page.Registration.Total);

        // The quantity and frequency set here must survive the repricing when the currency goes
        // back to USD.
        page.UpdateItemQuantity("sensor-pad", 1);
        page.ChangeSelectedPlan(SubscriptionPaymentFrequencyEnum.Yearly);
        await page.ChangeCurrencyAsync("USD");
        Assert.Equal(1, page.GetItemQuantity("sensor-pad"));
        Assert.Equal(SubscriptionPaymentFrequencyEnum.Yearly, page.Registration.Plan.PaymentFrequency);
    }

    [Fact]
    public async Task Item_quantities_are_added_changed_and_removed_and_negative_ones_refused()
    {
        var (_, page) = await PreviewAsync();

        // Setting a quantity for a product that is not yet in the registration adds it. Setting it
        // again changes the line, and zero removes the line.
        page.UpdateItemQuantity("sensor-pad", 2);
        Assert.Equal(119m, page.Registration.Total);
        page.UpdateItemQuantity("sensor-pad", 1);
        Assert.Equal(1, page.GetItemQuantity("sensor-pad"));
        // After the drop to one pad, the amount is checked on the subtotal rather than the total.
        Assert.Equal(99.5m, page.Registration.Subtotal);
        page.UpdateItemQuantity("sensor-pad", 0);
        // A quantity of zero removes the line entirely rather than keeping a line with zero, so
        // Items is empty.
        Assert.Empty(page.Registration.Items);
        // A negative quantity throws instead of raising a notification.
        Assert.Throws<ArgumentOutOfRangeException>(() => page.UpdateItemQuantity("sensor-pad", -1));
    }

    [Fact]
    public async Task Save_creates_the_registration_and_goes_to_the_information_step()
    {
        var store = new StoreHarness();

        // compass2 needs a library before it can be saved, so one is passed in.
        var id = await store.RegisteredPlanAsync("compass2", library: "Compass Standard");

        // The save navigates to the information step of the new id, and that is the only
        // navigation in the list.
        Assert.Equal($"/registrations/{id}/information", store.Navigations.Single());
        var saved = await SavedAsync(store, id);
        Assert.Equal(("Compass Standard", 139m), (saved.Plan.LibraryName, saved.Total));
    }

    [Fact]
    public async Task Save_stops_without_a_required_library()
    {
        var (store, page) = await PreviewAsync("compass2");

        // Saving without a required library throws nothing. It clears the library flag and does
        // not navigate.
        await page.SaveRegistrationAsync();

        Assert.False(page.IsProductLibrarySelected);
        Assert.Empty(store.Navigations);
    }

    [Fact]
    public async Task Save_tells_of_an_unknown_referral_code_and_an_already_owned_product()
    {
        // An unknown referral code gets through the load and is only refused on save, as a single
        // summary.
        var (store, page) = await PreviewAsync(referralCode: "NOBODY");
        await page.SaveRegistrationAsync();
        Assert.Equal("Invalid Referral Code.", store.Summaries.Single());

        // In the back end's data, user-1 already owns compass2, so the save is refused with a
        // summary.
        var (ownerStore, ownerPage) = await PreviewAsync("compass2", userId: "user-1");
        ownerPage.SelectedProductLibrary = "Compass Standard";
        await ownerPage.SaveRegistrationAsync();
        Assert.Equal("There is already a Compass 2 account associated with this email address.", ownerStore.Summaries.Single());
    }

    [Fact]
    public async Task Saving_a_saved_registration_changes_its_items_and_plan()
    {
        var store = new StoreHarness();
        var id = await store.RegisteredPlanAsync();
        var page = store.PlanPage();
        // Loading by id passes null for every other argument, because the saved registration
        // already carries its product, plan and items.
        await page.LoadAsync(id, null, null, null, null, null, null, null, null, null);

        page.UpdateItemQuantity("sensor-pad", 2);
        page.SelectedProductLibrary = "Balance Standard";
        page.ChangeSelectedPlan(SubscriptionPaymentFrequencyEnum.Yearly);
        // Clearing here means the Single below counts only this save's navigation.
        store.Navigations.Clear();
        await page.SaveRegistrationAsync();

        Assert.Equal($"/registrations/{id}/information", store.Navigations.Single());
        var saved = await SavedAsync(store, id);
        // hand-cradle comes from RegisteredPlanAsync and sensor-pad is added here. The save keeps
        // both items.
        Assert.Equal(new[] { "hand-cradle", "sensor-pad" }, saved.Items.Select(i => i.Id));
        Assert.Equal("Balance Standard", saved.Plan.LibraryName);
        Assert.Equal(SubscriptionPaymentFrequencyEnum.Yearly, saved.Plan.PaymentFrequency);

        // The save is not refused when every item is removed. An empty item list is stored.
        page.UpdateItemQuantity("hand-cradle", 0);
        page.UpdateItemQuantity("sensor-pad", 0);
        await page.SaveRegistrationAsync();
        Assert.Empty((await SavedAsync(store, id)).Items);
    }
}

/// <summary>
/// Tests for the account-information step. Each one needs a saved plan first.
/// </summary>
public class RegistrationAccountInformationPageTests
{
    [Fact]
    public async Task Load_prefills_the_saved_customer()
    {
        var store = new StoreHarness();
        var id = await store.RegisteredAccountAsync();
        var page = store.AccountPage();

        // The third argument is a time-zone name. The prefilled birth date is compared against the
        // UTC date.
        await page.LoadAsync(id, null, "Europe/Berlin");

        Assert.Equal(("Ann", "Lee", "ann.lee@mail.example", GenderEnum.Female), (page.FirstName, page.LastName, page.Email, page.Gender));
        Assert.Equal(DateTime.UtcNow.Date.AddYears(-30), page.DateOfBirth);
        Assert.Equal("Continue to Terms and Conditions", page.TermsText);
        Assert.Equal(3, page.MedicalCredentials.Count);
    }

    [Fact]
    public async Task A_registration_without_items_is_sent_back_to_the_plan()
    {
        var store = new StoreHarness();
        var id = await store.RegisteredPlanAsync();
        var saved = await store.BackEnd.HandleAsync(new RegistrationGetByIdQuery { Id = id });
        // Empties the items directly through the back end. The current ETag is passed so the
        // command is accepted.
        await store.BackEnd.HandleAsync(new RegistrationCommand<RegistrationChangeItemsRequest>(new(id, saved.ETag), new() { Items = new List<RegistrationItemCreateRequest>() }));

        // Loading the account step for a registration with no items redirects back to the plan.
        await store.AccountPage().LoadAsync(id, null, null);

        Assert.Equal($"/registrations/{id}/plan", store.Navigations.Last());

        // A registration that does not exist, opened by a signed-in user, goes back to the plan
        // from each later step.
        store.Navigations.Clear();
        await store.TermsPage().LoadAsync("missing", "user-1");
        await store.RegistrationShippingPage().LoadAsync("missing", "user-1");
        var payment = store.RegistrationPaymentPage();
        // RegistrationId is set before LoadAsync here, just as LoadedAsync does in the payment
        // tests.
        payment.RegistrationId = "missing";
        await payment.LoadAsync("missing", "user-1");
        // Exactly three navigations are recorded, one per page, and all of them go to the plan.
        Assert.Equal(Enumerable.Repeat("/registrations/missing/plan", 3), store.Navigations);
    }

    [Fact]
    public async Task Email_check_tells_taken_from_free()
    {
        var page = new StoreHarness().AccountPage();

        // In the back end's data this address is already taken, while the next one is free.
        page.Email = "bob@shop.example";
        await page.CheckEmailAvailableAsync();
        Assert.False(page.IsEmailAvailable);

        page.Email = "new@mail.example";
        await page.CheckEmailAvailableAsync();
        Assert.True(page.IsEmailAvailable);
    }

    [Fact]
    public async Task Save_checks_phone_gender_birth_date_age_password_and_referral_phone_in_order()
    {
        var store = new StoreHarness();
        var id = await store.RegisteredPlanAsync();
        var page = store.AccountPage();
        await page.LoadAsync(id, null, null);
        (page.FirstName, page.LastName, page.Email, page.Phone, page.IsValidPhoneNumber) = ("Ann", "Lee", "ann.lee@mail.example", "12", false);

        // Each SaveAsync stops at its first failing check and raises one flag. The test then fixes
        // that field and saves again, so the order of the asserted flags follows the order of the
        // checks.
        await page.SaveAsync();
        // The phone "12" is marked invalid directly, by setting IsValidPhoneNumber to false.
        Assert.False(page.IsValidOrEmptyPhoneNumber);
        page.IsValidPhoneNumber = true;
        await page.SaveAsync();
        Assert.True(page.IsGenderRequired);
        page.Gender = GenderEnum.Female;
        await page.SaveAsync();
        Assert.True(page.IsDateOfBirthRequired);
        // A birth date ten years back satisfies the required-field check but fails the minimum
        // age.
        page.DateOfBirth = DateTime.UtcNow.Date.AddYears(-10);
        await page.SaveAsync();
        Assert.True(page.MinimumAgeRequired);
        page.DateOfBirth = DateTime.UtcNow.Date.AddYears(-30);
        await page.SaveAsync();
        Assert.True(page.IsPasswordRequired);
        page.Password = "Secret123";
        (page.IsReferred, page.ReferralFirstName, page.ReferralLastName) = (true, "Bob", "Ray");
        // Referred with names but without a referral phone, the save fails on the phone.
        await page.SaveAsync();
        Assert.False(page.IsValidAndNonEmptyReferralPhoneNumber);
        // The one navigation is the plan step's move to the information page. None of the failed
        // saves above navigated.
        Assert.Single(store.Navigations);

        page.ReferralPhone = "+1 555 0101";
        await page.SaveAsync();

        Assert.Equal($"/registrations/{id}/agreement", store.Navigations.Last());
        var saved = await store.BackEnd.HandleAsync(new RegistrationGetByIdQuery { Id = id });
        // A referral given by name is stored with the Customer source.
        Assert.Equal(("Ann", RegistrationReferralSourceEnum.Customer, "Bob"), (saved.Customer.Name.FirstName, saved.Referral.Source, saved.Referral.Name.FirstName));
    }

    [Fact]
    public async Task Save_sends_a_custom_medical_credential_and_a_referral_code()
    {
        var store = new StoreHarness();
        // Unlike the balance plan in the test above, this compass2 plan with the Compass Clinical
        // library stops on a missing medical credential name.
        var id = await store.RegisteredPlanAsync("compass2", library: "Compass Clinical");
        var page = store.AccountPage();
        await page.LoadAsync(id, null, null);
        (page.FirstName, page.LastName, page.Email, page.Password) = ("Ann", "Lee", "ann.lee@mail.example", "Secret123");

        await page.SaveAsync();
        Assert.True(page.IsMedicalCredentialsNameRequired);
        page.MedicalCredentialsName = "Other";
        (page.IsReferred, page.ReferralCode) = (true, "NOBODY");
        // Choosing "Other" without a custom name still stops the save, so no navigation is added.
        await page.SaveAsync();
        Assert.Single(store.Navigations);

        page.MedicalCredentialsCustomName = "Physiotherapist";
        await page.SaveAsync();
        // Once the custom name is set, the save reaches the referral code check. Its message is
        // the first and only summary.
        Assert.Equal("Invalid Referral Code.", store.Summaries.Single());

        // Reloading resets the fields, so all four are set again, this time with a known referral
        // code.
        await page.LoadAsync(id, null, null);
        (page.MedicalCredentialsName, page.MedicalCredentialsCustomName, page.IsReferred, page.ReferralCode) = ("Other", "Physiotherapist", true, "FRIEND-2026");
        await page.SaveAsync();
        Assert.Equal($"/registrations/{id}/agreement", store.Navigations.Last());
        var saved = await store.BackEnd.HandleAsync(new RegistrationGetByIdQuery { Id = id });
        // The custom text is stored as the credential Name, with CustomName set to true, in place
        // of "Other".
        Assert.Equal(("Physiotherapist", true, "FRIEND-2026"), (saved.Customer.MedicalCredentials.Name, saved.Customer.MedicalCredentials.CustomName, saved.Referral.ReferralCode));
    }

    [Fact]
    public async Task The_back_ends_age_rule_is_shown()
    {
        var store = new StoreHarness();
        // The product setting is changed before the registration is created, so the plan is made
        // with it.
        store.BackEnd.SoftwareProducts.Single(p => p.Id == "balance").DateOfBirthRequired = false;
        var id = await store.RegisteredPlanAsync();
        var page = store.AccountPage();
        await page.LoadAsync(id, null, null);
        (page.FirstName, page.LastName, page.Email, page.Gender, page.Password) = ("Ann", "Lee", "ann.lee@mail.example", GenderEnum.Female, "Secret123");
        page.DateOfBirth = DateTime.UtcNow.Date.AddYears(-10);

        // With DateOfBirthRequired turned off, the ten-year-old birth date is not stopped by the
        // page. The back end's age message is the only notification.
        await page.SaveAsync();

        Assert.Equal("Your must be 18 years older to proceed.", store.Summaries.Single());
    }
}

/// <summary>
/// Tests for the terms step. Agreeing is what moves a registration on to shipping.
/// </summary>
public class RegistrationTermsAndConditionsTests
{
    [Fact]
    public async Task Agreeing_records_the_version_and_goes_to_shipping()
    {
        var store = new StoreHarness();
        var id = await store.AgreedAsync();

        Assert.Equal($"/registrations/{id}/shipping", store.Navigations.Last());
        var saved = await store.BackEnd.HandleAsync(new RegistrationGetByIdQuery { Id = id });
        // The stored agreement version is 3.
        Assert.Equal(3, saved.Agreement.Version);
    }

    [Fact]
    public async Task A_registration_without_customer_is_sent_back_to_the_information_step()
    {
        var store = new StoreHarness();
        var id = await store.RegisteredPlanAsync();
        store.Navigations.Clear();

        // A registration without a customer redirects from the terms step to information.
        await store.TermsPage().LoadAsync(id, null);

        Assert.Equal($"/registrations/{id}/information", store.Navigations.Single());
    }

    [Fact]
    public async Task A_customer_who_owns_the_product_is_stopped()
    {
        var store = new StoreHarness();
        var id = await store.RegisteredPlanAsync("compass2", library: "Compass Standard");
        var account = store.AccountPage();
        await account.LoadAsync(id, null, null);
        (account.FirstName, account.LastName, account.Email, account.Password) = ("Ann", "Lee", "ann@shop.example", "Secret123");
        await account.SaveAsync();
        var page = store.TermsPage();
        await page.LoadAsync(id, null);
        // The list is cleared after loading, so the Empty below shows that agreeing did not
        // navigate.
        store.Navigations.Clear();

        await page.AgreeToTermsAsync();

        Assert.Equal("There is already an Compass 2 account associated with this email address.", store.Summaries.Single());
        Assert.Empty(store.Navigations);
    }
}

/// <summary>
/// Tests for the registration's shipping step.
/// </summary>
public class RegistrationShippingInformationPageTests
{
    [Fact]
    public async Task Load_prefills_the_saved_shipping_and_lists_the_registration_methods()
    {
        var store = new StoreHarness();
        var id = await store.RegisteredShippingAsync();
        var page = store.RegistrationShippingPage();

        // The page is prefilled with RegisteredShippingAsync's values, and the US methods are
        // listed in their given order.
        await page.LoadAsync(id, null);

        Assert.Equal(("Ann Lee", "Albany", "New York", "ground"), (page.Addressee, page.City, page.Subdivision, page.ShippingMethod));
        Assert.Equal(new[] { "ground", "express" }, page.ShippingMethods.Select(m => m.Id));

        // A new country reloads both lists. Singapore has no subdivisions and offers only express,
        // and the earlier ground choice is reset to an empty string.
        await page.LoadSubdivisionsAndShippingMethodsForCountryAsync("Singapore", true);
        Assert.Empty(page.Subdivisions);
        Assert.Equal(new[] { "express" }, page.ShippingMethods.Select(m => m.Id));
        Assert.Equal("", page.ShippingMethod);
    }

    [Fact]
    public async Task Pick_up_needs_a_valid_hand_cradle_serial_number()
    {
        var store = new StoreHarness();
        var id = await store.AgreedAsync(promotionId: "spring");
        var page = store.RegistrationShippingPage();
        await page.LoadAsync(id, null);
        // Pick-up is offered for this registration, which was made with the spring promotion.
        Assert.Contains("pick-up", page.ShippingMethods.Select(m => m.Id));
        (page.ShippingMethod, page.IsShippingMethodPickUp) = ("pick-up", true);

        await page.SaveAsync();
        Assert.True(page.IsHandCradleSerialNumberRequired);
        // The value "no!" fails the serial number format check.
        page.HandCradleSerialNumber = "no!";
        await page.SaveAsync();
        Assert.False(page.IsValidHandCradleSerialNumber);
        // The input "hc-1234 56" is accepted and stored as "HC123456", upper-cased with the dash
        // and space removed. No address is stored for pick-up.
        page.HandCradleSerialNumber = "hc-1234 56";
        await page.SaveAsync();

        // The payment URL carries the currency as the cur query value.
        Assert.Equal($"/registrations/{id}/payment?cur=USD", store.Navigations.Last());
        var saved = await store.BackEnd.HandleAsync(new RegistrationGetByIdQuery { Id = id });
        Assert.Equal(("HC123456", null), (saved.Shipping.HandCradleSerialNumber, saved.Shipping.Address));
    }

    [Fact]
    public async Task Delivery_needs_the_address_fields()
    {
        var store = new StoreHarness();
        var id = await store.AgreedAsync();
        var page = store.RegistrationShippingPage();
        await page.LoadAsync(id, null);
        (page.Phone, page.ShippingMethod) = ("+1 555 0100", "express");

        await page.SaveAsync();
        // The first save flags addressee, address and city together. The postal code is only
        // flagged on the next pass.
        Assert.True(page.IsAddresseeRequired && page.IsAddressRequired && page.IsCityRequired);
        (page.Addressee, page.Line1, page.City, page.Subdivision) = ("Ann Lee", "1 Main Street", "Albany", "New York");
        await page.SaveAsync();
        Assert.True(page.IsPostalCodeRequired);
        page.PostalCode = "12207";
        await page.SaveAsync();

        Assert.Equal($"/registrations/{id}/payment?cur=USD", store.Navigations.Last());
        var saved = await store.BackEnd.HandleAsync(new RegistrationGetByIdQuery { Id = id });
        // After choosing express, the total is 25 above the subtotal.
        Assert.Equal(25m, saved.Total - saved.Subtotal);
    }
}

public class RegistrationPaymentPageTests
{
    /// <summary>
    /// Builds a registration up to shipping and loads its payment page. BaseUrl is set first
    /// because it shows up in the redirect URL of the authentication test. The token is set after
    /// loading, so ProcessPaymentAsync has a card token.
    /// </summary>
    private static async Task<(StoreHarness Store, RegistrationPaymentPageViewModel Page, string Id)> LoadedAsync(string promotionId = null)
    {
        var store = new StoreHarness();
        var id = await store.RegisteredShippingAsync(promotionId);
        var page = store.RegistrationPaymentPage();
        page.RegistrationId = id;
        page.BaseUrl = "https://store.example";
        await page.LoadAsync(id, null);
        page.ChargifyToken = "token";
        return (store, page, id);
    }

    [Fact]
    public async Task A_declined_card_shows_the_decline_and_the_contact_message()
    {
        var (store, page, _) = await LoadedAsync();
        Assert.Equal(("Ann", "US"), (page.FirstName, page.CountryId));

        // The gateway is left on its default answer, which declines the card.
        await page.ProcessPaymentAsync();

        Assert.Equal("The card was declined. Please try again.", store.Summaries.First());
        Assert.StartsWith("We're sorry", store.Summaries.Last());
        // A declined payment leaves ProcessInfo null.
        Assert.Null(page.Registration.ProcessInfo);
    }

    [Fact]
    public async Task An_approved_payment_goes_to_success_and_strong_authentication_to_the_action_link()
    {
        var (store, page, id) = await LoadedAsync();
        // The answer is changed on the shared back end, so the loaded page sees it on its next
        // call.
        store.BackEnd.PaymentGateway.Answer = PaymentGatewayAnswer.StrongCustomerAuthentication;
        await page.ProcessPaymentAsync();
        // The link carries this registration's total of 136.00 in USD. The callback part in
        // between is not checked.
        Assert.StartsWith("https://billing.example/authenticate?amount=136.00&currency=USD&callback_url=", store.Navigations.Last());
        Assert.EndsWith($"&redirect_url=https://store.example/registrations/{id}/payment?cur=USD", store.Navigations.Last());

        store.BackEnd.PaymentGateway.Answer = PaymentGatewayAnswer.Approved;
        await page.ProcessPaymentAsync();

        Assert.Equal($"/registrations/{id}/success", store.Navigations.Last());
        // After approval, the page's own registration shows the processed status.
        Assert.Equal(ProcessStatusEnum.Processed, page.Registration.ProcessInfo.Status);
    }

    [Fact]
    public async Task Changed_prices_are_refreshed()
    {
        var (store, page, _) = await LoadedAsync();
        // The price is raised after the page has loaded. The total goes from the 136 seen in the
        // authentication link to 141.
        store.BackEnd.SoftwareProducts.Single(p => p.Id == "balance").MonthPrices["USD"] = 25m;

        await page.ProcessPaymentAsync();

        Assert.StartsWith("The prices for the items in the order have changed.", store.Summaries.Single());
        // The page takes the refreshed prices and reports the change as its only summary.
        Assert.Equal(141m, page.Registration.Total);
    }

    [Fact]
    public async Task An_expired_promotion_is_told()
    {
        var (store, page, _) = await LoadedAsync("spring");
        // The promotion is deactivated after the page has loaded, so it is only found out at
        // payment.
        store.BackEnd.Promotions.Single(p => p.Id == "spring").Active = false;

        await page.ProcessPaymentAsync();

        Assert.StartsWith("The promotion you used is expired.", store.Summaries.Single());
    }

    [Fact]
    public async Task The_age_rule_sends_the_customer_back_to_the_information_step()
    {
        var (store, page, id) = await LoadedAsync();
        // The minimum age is raised above the customer's 30 years.
        store.BackEnd.SoftwareProducts.Single(p => p.Id == "balance").MinimumAge = 40;

        // This case throws a NavigationException instead of raising the navigate event, and the
        // target is in Uri.
        var exception = await Assert.ThrowsAsync<NavigationException>(() => page.ProcessPaymentAsync());

        Assert.Equal($"/registrations/{id}/information", exception.Uri);
        // The product's minimum age of 40 appears in the message.
        Assert.Equal("Your must be 40 years older to proceed.", store.Summaries.Single());
    }

    [Fact]
    public async Task A_card_entry_error_is_recorded_on_the_registration_and_shown()
    {
        var (store, page, _) = await LoadedAsync();

        // A card-entry error is both shown and written to the registration's ProcessInfo.Error.
        await page.LogAndShowChargifyErrorMessageAsync("Invalid card number.");

        Assert.Equal("Invalid card number.", store.Summaries.First());
        Assert.Equal("Invalid card number.", page.Registration.ProcessInfo.Error);
    }

    [Fact]
    public async Task Returning_to_the_page_goes_to_success_once_paid_and_otherwise_tells_of_the_failure()
    {
        var (store, page, id) = await LoadedAsync();

        // Before any payment has been made, returning to the page reports a failure.
        await page.ValidatePaymentProcessAndNavigate();
        Assert.StartsWith("Payment Failed.", store.Summaries.Single());

        store.BackEnd.PaymentGateway.Answer = PaymentGatewayAnswer.StrongCustomerAuthentication;
        await page.ProcessPaymentAsync();
        store.Navigations.Clear();
        store.Notifications.Clear();
        // The page polls while the customer's authentication completes the payment.
        var returning = page.ValidatePaymentProcessAndNavigate();
        store.BackEnd.PaymentGateway.Answer = PaymentGatewayAnswer.Approved;
        var pending = await store.BackEnd.HandleAsync(new RegistrationGetByIdQuery { Id = id });
        // Completes the pending payment through the back end, using the ETag read just before.
        await store.BackEnd.HandleAsync(new RegistrationCommand<RegistrationProcessRequest>(new(id, pending.ETag), new() { PaymentToken = "token" }));
        // Once the payment is done, awaiting yields one success navigation and no notification.
        await returning;
        Assert.Equal($"/registrations/{id}/success", store.Navigations.Single());
        Assert.Empty(store.Notifications);

        store.Navigations.Clear();
        // For a payment that is already done, a further call goes straight to success.
        await page.ValidatePaymentProcessAndNavigate();
        Assert.Equal($"/registrations/{id}/success", store.Navigations.Single());
        Assert.Empty(store.Notifications);
    }
}

public class RegistrationSuccessPageTests
{
    [Fact]
    public async Task Load_shows_the_registration_and_whether_it_needs_activation()
    {
        var store = new StoreHarness();
        // This page is created without Watch, so its events are not recorded. The test checks only
        // its properties.
        var page = new RegistrationSuccessPageViewModel(store.BackEnd);

        await page.LoadAsync(await store.RegisteredPlanAsync());
        Assert.Equal("balance", page.SoftwareProductId);
        // balance needs activation and link_personal does not.
        Assert.True(page.IsActivationRequiredForSoftwareProduct);

        await page.LoadAsync(await store.RegisteredPlanAsync("link_personal"));
        Assert.False(page.IsActivationRequiredForSoftwareProduct);
    }
}
