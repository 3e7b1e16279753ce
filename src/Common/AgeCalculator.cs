/*
 * Computes age in years as whole elapsed months divided by twelve; the DateValueObject and
 * DateModel overloads build a DateTime from year, month and day and call the DateTime overload.
 */
using System;
using Bratalor.Central.Cloud.Domain.Common.Aggregate.ValueObjects;
using Bratalor.Central.Cloud.Domain.Common.Models;

namespace Bratalor.Central.Store.Domain.Common
{
    public class AgeCalculator
    {
        #region Methods
        public static double GetAge(DateValueObject dateOfBirth, DateTime? utcNow = null)
        {
            return GetAge(new DateTime(dateOfBirth.Year, dateOfBirth.Month, dateOfBirth.Day), utcNow);
        }

        public static double GetAge(DateModel dateOfBirth, DateTime? utcNow = null)
        {
            return GetAge(new DateTime(dateOfBirth.Year, dateOfBirth.Month, dateOfBirth.Day), utcNow);
        }

        /// <summary>
        /// Example: birth at month 5 day 20, now ten years on at month 5 day 19: months = 120 + 0 =
        /// 120, and day 19 &lt; 20 drops it to 119, giving 9.9167. A birth after utcNow returns 0,
        /// and omitting utcNow uses the current UTC time.
        /// </summary>
        public static double GetAge(DateTime dateOfBirth, DateTime? utcNow = null)
        {
            utcNow = utcNow ?? DateTime.UtcNow;

            if (dateOfBirth > utcNow.Value)
            {
                return 0;
            }

            var months = (utcNow.Value.Year - dateOfBirth.Year) * 12 + (utcNow.Value.Month - dateOfBirth.Month);

            if (utcNow.Value.Day < dateOfBirth.Day)
            {
                months--;
            }

            return months / 12.0;
        }
        #endregion
    }
}
