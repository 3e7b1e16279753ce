/*
 * Validation attribute that fails for a null list, naming the member unless ErrorMessage is set,
 * or for a list with fewer than MinimumCount elements. Returning default gives null, which
 * ValidationAttribute treats as success, so with MinimumCount left at 0 any non-null list passes.
 */
using System.Collections;
using System.ComponentModel.DataAnnotations;

namespace Bratalor.Central.Store.Domain.Common.Validators
{
    public class CountValidator : ValidationAttribute
    {
        public int MinimumCount { get; set; }

        protected override ValidationResult IsValid(object value, ValidationContext validationContext)
        {
            var list = (IList)value;

            if (list == null)
            {
                return new ValidationResult(ErrorMessage ?? validationContext.MemberName + " can not be null",
                    new[] { validationContext.MemberName });
            }

            if (list.Count < MinimumCount)
            {
                return new ValidationResult(ErrorMessage, new[] { validationContext.MemberName });
            }

            return default;
        }
    }
}
