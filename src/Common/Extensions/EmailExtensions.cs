using System.ComponentModel.DataAnnotations;

namespace Bratalor.Central.Store.Domain.Common.Extensions
{
    public static class EmailExtensions
    {
        /// <summary>
        /// The same check as the [EmailAddress] attribute on the forms' e-mail fields.
        /// </summary>
        public static bool IsValidEmail(this string email) => new EmailAddressAttribute().IsValid(email);
    }
}
