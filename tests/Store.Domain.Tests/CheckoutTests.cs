/*
 * Drives the checkout page view models for the contact, shipping, payment and success steps
 * against the in-memory StoreBackEnd through a StoreHarness. By what the tests expect, the
 * harness's setup methods leave a cart at a given checkout step and record the pages' navigations
 * and notifications. Each test starts a fresh harness, so no state passes between tests.
 * Assertions read the page's own properties, the recorded navigations and summaries, or the cart
 * stored in the back end, fetched with ShoppingCartGetByIdQuery. The payment tests set the back
 * end's PaymentGateway answer before processing to reach the decline, approval and strong customer
 * authentication paths.
 */
using Bratalor.Central.Cloud.Domain.Common.Models;
using Bratalor.Central.Cloud.Domain.ShoppingCart.Commands;
using Bratalor.Central.Cloud.Domain.ShoppingCart.Commands.Requests;
using Bratalor.Central.Cloud.Domain.ShoppingCart.Queries;
using Bratalor.Central.Store.Domain.Checkouts;
using Stubs;
using Xunit;

namespace Store.Domain.Tests;

public class CheckoutContactInformationPageTests
{
    [Fact]
    public async Task Load_prefills_the_saved_customer_and_the_signed_in_users_email()
    {
        var store = new StoreHarness();
        var id = await store.WithCustomerAsync("user-1");
        var page = store.ContactPage();

        // The page is loaded for the same user the cart was set up for. The names and phone are
        // expected from the saved customer, and the email from that user. When a user id is set,
        // the back end looks the user up and keeps the found email on the cart as UserEmail
        // (ChangeUser).
        await page.LoadAsync(id, "user-1");

        Assert.Equal(("Ann", "Lee", "+1 555 0100"), (page.FirstName, page.LastName, page.Phone));
        Assert.Equal("ann@shop.example", page.Email);
    }

    [Fact]
    public async Task An_empty_cart_is_sent_to_the_error_page()
    {
        var store = new StoreHarness();
        var id = await store.CheckoutAsync();
        // The test expects sensor-pad to be the cart's only item, so once it is removed and saved,
        // the stored cart is empty and loading must reject it.
        store.ShoppingCartService.RemoveItem("sensor-pad");
        await store.ShoppingCartService.SaveItemsAsync();

        await store.ContactPage().LoadAsync(id, null);

        Assert.Equal("/error?message=Invalid shopping cart", store.Navigations.Last());
    }

    [Fact]
    public async Task Email_check_tells_taken_from_free_and_skips_a_malformed_one()
    {
        var store = new StoreHarness();
        var page = store.ContactPage();

        page.Email = "ANN@shop.example";
        await page.CheckEmailAvailableAsync();
        Assert.False(page.IsEmailAvailable);

        // A malformed address is expected to leave IsEmailAvailable false rather than count as
        // free.
        page.Email = "not-an-email";
        await page.CheckEmailAvailableAsync();
        Assert.False(page.IsEmailAvailable);

        page.Email = "new@mail.example";
        await page.CheckEmailAvailableAsync();
        Assert.True(page.IsEmailAvailable);
    }

    [Fact]
    public async Task Save_stops_on_an_invalid_phone_and_otherwise_saves_the_customer()
    {
        var store = new StoreHarness();
        var id = await store.CheckoutAsync();
        var page = store.ContactPage();
        await page.LoadAsync(id, null);
        (page.FirstName, page.LastName, page.Email, page.Phone) = ("Ann", "Lee", "ann.lee@mail.example", "12");

        // With IsValidPhoneNumber false the save must stop before navigating. The single entry
        // left is the one recorded while CheckoutAsync set the cart up.
        page.IsValidPhoneNumber = false;
        await page.SaveAsync();
        Assert.False(page.IsValidOrEmptyPhoneNumber);
        Assert.Single(store.Navigations);

        page.IsValidPhoneNumber = true;
        await page.SaveAsync();
        Assert.Equal($"/checkouts/{id}/shipping", store.Navigations.Last());
        // Reads the cart straight from the back end, which proves the save reached the store and
        // not only the page's copy.
        var saved = await store.BackEnd.HandleAsync(new ShoppingCartGetByIdQuery { Id = id });
        Assert.Equal("ann.lee@mail.example", saved.Customer.Email);
    }
}

public class CheckoutShippingPageTests
{
    [Fact]
    public async Task Load_opens_on_the_united_states_with_its_subdivisions_and_cart_methods()
    {
        var store = new StoreHarness();
        var id = await store.WithCustomerAsync();
        var page = store.ShippingPage();

        // Loaded with no user id. The page is expected to default to the United States, list that
        // country's three stored subdivisions and only the cart's shipping methods, named as
        // FormatShippingMethodName formats them in ExtensionTests.
        await page.LoadAsync(id, null);

        Assert.Equal("United States", page.Country);
        Assert.Equal(3, page.Subdivisions.Count());
        Assert.Equal(new[] { "Ground (3 - 5 Business Days)", "Express (1 Business Day)" }, page.ShippingMethods.Select(m => m.Name));
    }

    [Fact]
    public async Task A_cart_without_customer_is_sent_back_to_the_contact_step()
    {
        var store = new StoreHarness();
        var id = await store.CheckoutAsync();
        // Clearing the navigations left by the setup lets Single check that loading made exactly
        // one redirect.
        store.Navigations.Clear();

        await store.ShippingPage().LoadAsync(id, null);

        Assert.Equal($"/checkouts/{id}/contactinfo", store.Navigations.Single());
    }

    [Fact]
    public async Task Save_stops_on_empty_phone_missing_postal_code_or_subdivision_then_saves()
    {
        var store = new StoreHarness();
        var id = await store.WithCustomerAsync();
        var page = store.ShippingPage();
        await page.LoadAsync(id, null);
        (page.Addressee, page.Line1, page.City, page.ShippingMethod) = ("Ann Lee", "1 Main Street", "Albany", "ground");

        // The first save has no phone. The next two saves each leave out one more field in turn,
        // first the postal code and then the subdivision, and none of them may navigate.
        await page.SaveAsync();
        Assert.False(page.IsValidAndNonEmptyPhoneNumber);

        page.Phone = "+1 555 0100";
        page.Subdivision = "New York";
        await page.SaveAsync();
        page.PostalCode = "12207";
        page.Subdivision = "";
        await page.SaveAsync();
        Assert.True(page.IsSubdivisionRequired);
        // The two entries are the ones recorded while WithCustomerAsync set the cart up, so the
        // count proves that none of the three failed saves navigated.
        Assert.Equal(2, store.Navigations.Count);

        page.Subdivision = "New York";
        await page.SaveAsync();
        Assert.Equal($"/checkouts/{id}/payment?cur=USD", store.Navigations.Last());
        var saved = await store.BackEnd.HandleAsync(new ShoppingCartGetByIdQuery { Id = id });
        // 7 is the ground method's USD price. The back end stores the chosen method summarised in
        // the cart's currency (RequireShippingMethod with ToSummary).
        Assert.Equal(7m, saved.Shipping.Method.Price);
    }
}

public class CheckoutPaymentPageTests
{
    /// <summary>
    /// Sets a cart up to the shipping step and loads the payment page on it, for the given user or
    /// for none. The user matters for saved cards, because the back end's Charge accepts a payment
    /// profile only if it is listed under the cart's user. BaseUrl is the prefix that the strong
    /// customer authentication test expects in the action link's redirect_url.
    /// </summary>
    private static async Task<(StoreHarness Store, CheckoutPaymentPageViewModel Page, string Id)> LoadedAsync(string userId = null)
    {
        var store = new StoreHarness();
        var id = await store.WithShippingAsync(userId);
        var page = store.PaymentPage();
        page.BaseUrl = "https://store.example";
        await page.LoadAsync(id, userId);
        return (store, page, id);
    }

    [Fact]
    public async Task A_cart_without_shipping_is_sent_back_to_the_shipping_step()
    {
        var store = new StoreHarness();
        var id = await store.WithCustomerAsync();
        // Clears the setup's navigations so that Single sees only the redirect made by loading.
        store.Navigations.Clear();

        await store.PaymentPage().LoadAsync(id, null);

        Assert.Equal($"/checkouts/{id}/shipping", store.Navigations.Single());
    }

    [Fact]
    public async Task Load_prefills_the_name_and_the_us_subdivisions()
    {
        // Without a user, the name is expected to come from the cart's customer. The billing
        // country is expected to start as US with its three subdivisions.
        var (_, page, _) = await LoadedAsync();

        Assert.Equal(("Ann", "Lee"), (page.FirstName, page.LastName));
        Assert.Equal("US", page.CountryId);
        Assert.Equal(3, page.Subdivisions.Count());
    }

    [Fact]
    public async Task A_saved_card_or_a_new_card_is_chosen_for_payment()
    {
        var (_, page, _) = await LoadedAsync("user-1");

        // Profiles are read for user-1, whose single stored profile the test expects to be
        // profile-1.
        await page.LoadPaymentProfilesAsync("user-1");
        var profile = Assert.Single(page.PaymentProfiles);
        page.ChargifyToken = "token";
        // Choosing a saved card is expected to drop the token entered earlier. This leaves exactly
        // one of profile and token set, which the back end's Charge requires.
        page.SetExistingCardForPayment(profile.Id, profile.Name);
        Assert.Equal(("profile-1", null, false), (page.PaymentProfileId, page.ChargifyToken, page.IsNewPaymentMethodSelected));

        // Switching back to a new card clears the profile id.
        page.SetNewCardForPayment();
        Assert.Null(page.PaymentProfileId);
        Assert.True(page.IsNewPaymentMethodSelected);
    }

    [Fact]
    public async Task Copying_the_shipping_address_fills_or_clears_the_billing_fields()
    {
        var (_, page, _) = await LoadedAsync();

        // The argument is the string "true" or "false", not a bool. "true" copies the cart's
        // shipping address into the billing fields, with the subdivision given as its code, NY.
        await page.CopyShippingAddressAsync("true");
        Assert.Equal(("1 Main Street", "Albany", "US", "NY", "12207"), (page.Line1, page.City, page.CountryId, page.SubdivisionId, page.PostalCode));

        // "false" empties the address fields but keeps US as the country.
        await page.CopyShippingAddressAsync("false");
        Assert.Equal(("", "", "US", ""), (page.Line1, page.City, page.CountryId, page.SubdivisionId));
    }

    [Fact]
    public async Task A_declined_card_shows_the_decline_and_the_contact_message()
    {
        var (store, page, id) = await LoadedAsync();
        // A token alone selects a new card. The gateway keeps its default answer, which the test
        // expects to be a decline.
        page.ChargifyToken = "token";

        await page.ProcessPaymentAsync();

        // Two notifications are expected: the decline text first, then the page's apology. There
        // must be no move to the success step, and IsSaving must be reset afterwards.
        Assert.Equal(2, store.Notifications.Count);
        Assert.Equal("The card was declined. Please try again.", store.Summaries.First());
        Assert.StartsWith("We're sorry", store.Summaries.Last());
        Assert.DoesNotContain($"/checkouts/{id}/success", store.Navigations);
        Assert.False(page.IsSaving);
    }

    [Fact]
    public async Task An_approved_payment_goes_to_the_success_step()
    {
        var (store, page, id) = await LoadedAsync("user-1");
        // Approval is set before processing. Paying with profile-1 works only because the cart
        // belongs to user-1, since Charge checks the profile under the cart's user id.
        store.BackEnd.PaymentGateway.Answer = PaymentGatewayAnswer.Approved;
        page.SetExistingCardForPayment("profile-1", new PersonNameSummaryModel { FirstName = "Ann", LastName = "Lee" });

        await page.ProcessPaymentAsync();

        Assert.Equal($"/checkouts/{id}/success", store.Navigations.Last());
        // The cart held by the service, not only the stored one, is expected to show Success after
        // processing.
        Assert.Equal(ProcessStatusEnum.Success, store.ShoppingCartService.ShoppingCart.ProcessInfo.Status);
    }

    [Fact]
    public async Task Strong_customer_authentication_navigates_to_the_action_link()
    {
        var (store, page, id) = await LoadedAsync();
        store.BackEnd.PaymentGateway.Answer = PaymentGatewayAnswer.StrongCustomerAuthentication;
        page.ChargifyToken = "token";

        await page.ProcessPaymentAsync();

        // The amount is the back end's charge of subtotal plus shipping, 46.00. With the 39
        // subtotal that the success test expects, 7 of that is the ground price the shipping test
        // saves. The redirect_url joins the page's BaseUrl with this cart's payment step.
        Assert.Equal(
            $"https://billing.example/authenticate?amount=46.00&currency=USD&callback_url=https://billing.example/authenticated&redirect_url=https://store.example/checkouts/{id}/payment?cur=USD",
            store.Navigations.Last());
        // The back end saves the pending state with its authentication details before rethrowing,
        // so the cart holds them even though the charge failed.
        Assert.NotNull(store.ShoppingCartService.ShoppingCart.ProcessInfo.StrongCustomerAuthentication);
    }

    [Fact]
    public async Task A_stale_cart_shows_the_out_of_date_message()
    {
        var (store, page, _) = await LoadedAsync();
        // Every change the back end saves gets a new ETag. The page's earlier ETag then fails
        // FindForChange's check with OptimisticConcurrencyException, which the page is expected to
        // show as a single out-of-date message.
        await store.ChangeCartInAnotherTabAsync();
        page.ChargifyToken = "token";

        await page.ProcessPaymentAsync();

        Assert.Contains("appears to be out of date", store.Summaries.Single());
    }

    [Fact]
    public async Task A_card_entry_error_is_recorded_on_the_cart_and_shown()
    {
        var (store, page, id) = await LoadedAsync();

        // The error is expected both as the first summary and on the stored cart. On the back end,
        // only a payment token error request or a pending authentication writes ProcessInfo.Error,
        // and the former creates a Pending ProcessInfo when the cart has none.
        await page.LogAndShowChargifyErrorMessageAsync("Invalid card number.");

        Assert.Equal("Invalid card number.", store.Summaries.First());
        Assert.Equal(2, store.Notifications.Count);
        var saved = await store.BackEnd.HandleAsync(new ShoppingCartGetByIdQuery { Id = id });
        Assert.Equal("Invalid card number.", saved.ProcessInfo.Error);
    }

    [Fact]
    public async Task Returning_to_the_page_goes_to_success_once_paid_and_otherwise_tells_of_the_failure()
    {
        var (store, page, id) = await LoadedAsync();

        // Nothing has been processed yet, so returning to the page is expected to report a failed
        // payment.
        await page.ValidatePaymentProcessAndNavigate();
        Assert.StartsWith("Payment Failed.", store.Summaries.Single());

        store.BackEnd.PaymentGateway.Answer = PaymentGatewayAnswer.StrongCustomerAuthentication;
        page.ChargifyToken = "token";
        // Leaves the stored cart Pending with authentication details. The clears that follow make
        // the later checks see only what the return does.
        await page.ProcessPaymentAsync();
        store.Navigations.Clear();
        store.Notifications.Clear();
        // The page polls while the customer's authentication completes the payment.
        var returning = page.ValidatePaymentProcessAndNavigate();
        // Acts as the customer's completed authentication: with approval set, the cart is
        // processed directly on the back end, with a token alone and the stored ETag that
        // FindForChange checks. Process accepts a Pending cart again and refuses only one already
        // marked Success.
        store.BackEnd.PaymentGateway.Answer = PaymentGatewayAnswer.Approved;
        var pending = await store.BackEnd.HandleAsync(new ShoppingCartGetByIdQuery { Id = id });
        await store.BackEnd.HandleAsync(new ShoppingCartCommand<ShoppingCartProcessRequest>(new(id, pending.ETag), new() { PaymentToken = "token" }));
        // The waiting call is expected to see Success and navigate once, with no notifications.
        await returning;
        Assert.Equal($"/checkouts/{id}/success", store.Navigations.Single());
        Assert.Empty(store.Notifications);

        store.Navigations.Clear();
        // A later return to an already paid cart is expected to go straight to success.
        await page.ValidatePaymentProcessAndNavigate();
        Assert.Equal($"/checkouts/{id}/success", store.Navigations.Single());
        Assert.Empty(store.Notifications);
    }
}

public class CheckoutSuccessPageTests
{
    [Fact]
    public async Task Load_shows_the_order_and_resets_the_cart()
    {
        var store = new StoreHarness();
        var id = await store.WithShippingAsync();
        // The success page is built directly on the harness's back end and cart service.
        var page = new CheckoutSuccessPageViewModel(store.BackEnd, store.ShoppingCartService);

        await page.LoadAsync(id);

        // 39 is the subtotal of the items the harness put in the cart. Loading is then expected to
        // clear the cart id both in the service and in local storage.
        Assert.Equal(39m, page.ShoppingCart.Subtotal);
        Assert.Null(store.ShoppingCartService.ShoppingCart.Id);
        Assert.Null(await store.LocalStorage.GetIdAsync());
    }
}
