// Stands in for the billing service (the payment gateway), which is not rebuilt. It answers
// unpaid: every charge is declined. Only a test's own call sets another answer.
using System.Globalization;
using Bratalor.Chargify.Domain.Common.Exceptions;

namespace Stubs;

public enum PaymentGatewayAnswer
{
    Declined,
    Approved,
    StrongCustomerAuthentication,
}

public class PaymentGateway
{
    public PaymentGatewayAnswer Answer { get; set; } = PaymentGatewayAnswer.Declined;

    public void Charge(decimal amount, string currency)
    {
        switch (Answer)
        {
            case PaymentGatewayAnswer.Approved:
                return;
            case PaymentGatewayAnswer.StrongCustomerAuthentication:
                var exception = new PaymentRequiredWithStrongCustomerAuthenticationException("The card needs strong customer authentication.");
                exception.Data["ActionLink"] = $"https://billing.example/authenticate?amount={amount.ToString("0.00", CultureInfo.InvariantCulture)}&currency={currency}";
                exception.Data["CallBackUrl"] = "https://billing.example/authenticated";
                throw exception;
            default:
                throw new PaymentRequiredException("The card was declined.");
        }
    }
}
