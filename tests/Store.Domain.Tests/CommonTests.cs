/*
 * Tests the store domain's small helpers one class at a time, each built from plain values or the
 * CommonConfiguration stub. The account view model is the one exception: it takes a harness's cart
 * service, and no test calls the back end. Each test feeds typical and edge inputs, such as a null
 * token, a future birth date, a null list or an unauthenticated identity, and checks the exact
 * values returned.
 */
using System.ComponentModel.DataAnnotations;
using System.Security.Claims;
using Bratalor.Central.Cloud.Domain.Common.Models;
using Bratalor.Central.Cloud.Domain.ShippingMethod.Models;
using Bratalor.Central.Store.Domain.Common;
using Bratalor.Central.Store.Domain.Common.Exceptions;
using Bratalor.Central.Store.Domain.Common.Extensions;
using Bratalor.Central.Store.Domain.Common.Validators;
using Microsoft.AspNetCore.Components.Authorization;
using Stubs.WebApp;
using Xunit;

namespace Store.Domain.Tests;

public class PagerTests
{
    [Fact]
    public void Going_forward_records_tokens_until_an_empty_one_marks_the_last_page()
    {
        var pager = new Pager();
        // SetPageNumber(n, token) stores the token that fetches page n + 1, so after pages 1 and 2
        // the token for page 3 is token-3.
        pager.SetPageNumber(1, "token-2");
        pager.SetPageNumber(2, "token-3");

        Assert.Equal("token-3", pager.GetContinuationToken(3));
        Assert.Null(pager.LastPageNumber);

        // A null token for page 3 marks page 3 as the last page; until then LastPageNumber stays
        // null.
        pager.SetPageNumber(3, null);

        Assert.True(pager.LastPageFound);
        Assert.Equal(3, pager.LastPageNumber);
        Assert.False(pager.HasNextPage);
        Assert.False(pager.AllowNavigateToLastPage);
    }

    [Fact]
    public void Going_back_keeps_the_tokens_and_a_page_not_yet_reached_is_refused()
    {
        var pager = new Pager();
        pager.SetPageNumber(1, "token-2");
        pager.SetPageNumber(2, "token-3");

        // Returning to page 1 with a new token keeps the token-2 already stored for page 2.
        pager.SetPageNumber(1, "another");

        // Page 1 needs no continuation token, so asking for it gives null.
        Assert.Null(pager.GetContinuationToken(1));
        Assert.Equal("token-2", pager.GetContinuationToken(2));
        Assert.False(pager.HasPreviousPage);
        Assert.True(pager.HasNextPage);
        // Tokens reach only pages 1 to 3, so page 4 is not available and asking for its token
        // throws.
        Assert.False(pager.IsPageAvailable(4));
        Assert.Throws<ArgumentOutOfRangeException>(() => pager.GetContinuationToken(4));
    }
}

public class AgeCalculatorTests
{
    [Fact]
    public void A_birthday_not_reached_yet_counts_one_month_less()
    {
        // Age is counted in months over 12. March 2000 to March 2024 is 288 months, one fewer
        // because the 10th falls before the 20th, so 287 / 12, about 23.92, which is under 24.
        var age = AgeCalculator.GetAge(new DateModel { Year = 2000, Month = 3, Day = 20 }, new DateTime(2024, 3, 10));

        Assert.Equal(287 / 12.0, age);
        Assert.True(age < 24);
    }

    [Fact]
    public void A_birth_date_in_the_future_gives_zero()
    {
        // A birth date after the reference date gives 0 rather than a negative age.
        Assert.Equal(0, AgeCalculator.GetAge(new DateTime(2030, 1, 1), new DateTime(2024, 1, 1)));
    }
}

public class PaymentGatewayHelperTests
{
    [Fact]
    public void Every_currency_gets_the_default_handle_and_each_handle_its_name()
    {
        var configuration = new CommonConfiguration();
        var helper = new PaymentGatewayHelper(configuration);

        // Any currency, EUR here, gets the default handle. Each configured handle maps back to a
        // display name, and an unknown handle maps to Unknown.
        Assert.Equal(configuration.ChargifyDefaultGatewayHandle, helper.GetDefaultGatewayHandle("EUR"));
        Assert.Equal("Stripe (USD/EUR)", helper.GetGatewayName(configuration.ChargifyDefaultGatewayHandle));
        Assert.Equal("CyberSource (EUR)", helper.GetGatewayName(configuration.ChargifyCyberSourceEurGatewayHandle));
        Assert.Equal("CyberSource (USD)", helper.GetGatewayName(configuration.ChargifyCyberSourceUsdGatewayHandle));
        Assert.Equal("Unknown", helper.GetGatewayName("other"));
    }
}

public class ExceptionDataReaderTests
{
    [Fact]
    public void Reads_typed_values_and_the_error_name_ignoring_case()
    {
        var exception = new InvalidOperationException();
        exception.Data["Error"] = "RegistrationAgeRequirement";
        exception.Data["MinimumAge"] = 18;

        var reader = new ExceptionDataReader(exception.Data);

        Assert.Equal(18, reader.GetValue<int>("MinimumAge"));
        // A missing key gives the type's default, null for string, rather than throwing.
        Assert.Null(reader.GetValue<string>("ActionLink"));
        Assert.False(reader.ContainsKey("ActionLink"));
        // HasError compares the Error entry ignoring case. An exception with no Error entry gives
        // false.
        Assert.True(reader.HasError("registrationagerequirement"));
        Assert.False(reader.HasError("RegistrationPricesChanged"));
        Assert.False(new ExceptionDataReader(new InvalidOperationException().Data).HasError("RegistrationAgeRequirement"));
    }
}

public class ExtensionTests
{
    [Fact]
    public void Card_image_rewrites_the_brand_codes()
    {
        // Brand codes are lower-cased, underscores become hyphens and MASTER becomes mastercard.
        // Null gives an empty name, hence /.png.
        Assert.EndsWith("/american-express.png", "american_express".GetCardImage());
        Assert.EndsWith("/diners-club.png", "diners_club".GetCardImage());
        Assert.EndsWith("/mastercard.png", "MASTER".GetCardImage());
        Assert.EndsWith("/visa.png", "VISA".GetCardImage());
        Assert.EndsWith("/.png", ((string)null).GetCardImage());
    }

    [Fact]
    public void Shipping_method_name_shows_one_day_equal_days_and_a_range()
    {
        static string Format(int minimum, int maximum) =>
            new ShippingMethodSummaryModel { Name = "Ground", MinimumDays = minimum, MaximumDays = maximum }.FormatShippingMethodName();

        // One day is singular, equal days show a single number, and different days show a range.
        Assert.Equal("Ground (1 Business Day)", Format(1, 1));
        Assert.Equal("Ground (2 Business Days)", Format(2, 2));
        Assert.Equal("Ground (3 - 5 Business Days)", Format(3, 5));
    }

    [Fact]
    public void User_id_is_the_sub_claim_of_a_signed_in_user_only()
    {
        var claims = new[] { new Claim("sub", "user-1") };

        // A ClaimsIdentity counts as authenticated only when it is created with an authentication
        // type, "test" here. The same sub claim without one gives null.
        Assert.Equal("user-1", new AuthenticationState(new ClaimsPrincipal(new ClaimsIdentity(claims, "test"))).GetUserId());
        Assert.Null(new AuthenticationState(new ClaimsPrincipal(new ClaimsIdentity(claims))).GetUserId());
    }
}

public class ValidatorTests
{
    /// <summary>
    /// The default values pass both attributes, so each test breaks one property at a time.
    /// </summary>
    private class Form
    {
        [FieldRequired]
        public string Name { get; set; } = "Ann";

        [CountValidator(MinimumCount = 2, ErrorMessage = "Pick two.")]
        public List<string> Items { get; set; } = new() { "a", "b" };
    }

    private static List<string> Errors(Form form)
    {
        var results = new List<ValidationResult>();
        // The last argument, true, makes TryValidateObject run every validation attribute, not
        // only RequiredAttribute ones. The messages are collected in order.
        Validator.TryValidateObject(form, new ValidationContext(form), results, true);
        return results.Select(r => r.ErrorMessage).ToList();
    }

    [Fact]
    public void Field_required_and_count_validator_give_their_messages()
    {
        Assert.Empty(Errors(new Form()));
        // An empty Name fails FieldRequired with its fixed message.
        Assert.Equal(new[] { "Required Field" }, Errors(new Form { Name = "" }));
        Assert.Equal(new[] { "Pick two." }, Errors(new Form { Items = new() { "a" } }));
        // A null list fails CountValidator in the same way as a short one.
        Assert.Equal(new[] { "Pick two." }, Errors(new Form { Items = null }));
    }
}

public class AccountUserComponentViewModelTests
{
    [Fact]
    public void Load_takes_the_name_or_else_the_email_and_raises_data_changed()
    {
        // The view model is built on a harness's cart service, and changes counts the
        // DataChangedEventHandler calls.
        var viewModel = new AccountUserComponentViewModel(new StoreHarness().ShoppingCartService);
        var changes = 0;
        viewModel.DataChangedEventHandler += (_, _) => changes++;

        // With a name claim present, the name is used and the picture claim is read.
        viewModel.Load(new ClaimsPrincipal(new ClaimsIdentity(new[] { new Claim("name", "Ann Lee"), new Claim("email", "ann@shop.example"), new Claim("picture", "ann.png") })));
        Assert.Equal("Ann Lee", viewModel.UserName);
        Assert.Equal("ann.png", viewModel.UserPicture);

        // Without a name claim, the email becomes the user name. Each Load raises
        // DataChangedEventHandler once, two times in all, and leaves IsUserLoading false.
        viewModel.Load(new ClaimsPrincipal(new ClaimsIdentity(new[] { new Claim("email", "ann@shop.example") })));
        Assert.Equal("ann@shop.example", viewModel.UserName);
        Assert.False(viewModel.IsUserLoading);
        Assert.Equal(2, changes);
    }
}
