// Stands in for the outside package Bratalor.Chargify.Domain (billing errors): only the members
// that the library and the billing stand-in call.
namespace Bratalor.Chargify.Domain.Common.Exceptions
{
    public class PaymentRequiredException : Exception
    {
        public PaymentRequiredException(string message) : base(message)
        {
        }
    }

    public class PaymentRequiredWithStrongCustomerAuthenticationException : PaymentRequiredException
    {
        public PaymentRequiredWithStrongCustomerAuthenticationException(string message) : base(message)
        {
        }
    }
}
