/*
 * Required-field attribute that reports "Required Field" as its error message.
 */
using System.ComponentModel.DataAnnotations;

namespace Bratalor.Central.Store.Domain.Common.Validators
{
    public class FieldRequired : RequiredAttribute
    {
        public FieldRequired() => ErrorMessage = "Required Field";
    }
}
