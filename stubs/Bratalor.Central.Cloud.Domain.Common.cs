// Stands in for the common part of the outside package Bratalor.Central.Cloud.Domain: only the
// members that the library and the back end's replacement use.
using System.Text.RegularExpressions;

namespace Bratalor.Central.Cloud.Domain.Common.Models
{
    public class DateModel
    {
        public int Year { get; set; }
        public int Month { get; set; }
        public int Day { get; set; }
    }

    public enum ProcessStatusEnum
    {
        Aborted,
        Completed,
        Confirmed,
        InProgress,
        Pending,
        Processed,
        Processing,
        Queued,
        Success,
    }

    public enum GenderEnum
    {
        Female,
        Male,
    }

    public class PersonNameModel
    {
        public string FirstName { get; set; }
        public string LastName { get; set; }
    }

    public class PersonNameSummaryModel
    {
        public string FirstName { get; set; }
        public string LastName { get; set; }
    }

    public class ProcessInfoModel
    {
        public ProcessStatusEnum Status { get; set; }
        public string Error { get; set; }
        public StrongCustomerAuthenticationModel StrongCustomerAuthentication { get; set; }
    }

    public class StrongCustomerAuthenticationModel
    {
        public string ActionLink { get; set; }
    }

    public class EmailAvailableModel
    {
        public bool Available { get; set; }
    }

    public class PagedResultModel<T>
    {
        public IEnumerable<T> Items { get; set; }
    }

    public class AggregateInfoModel
    {
        public int Version { get; set; }
    }
}

namespace Bratalor.Central.Cloud.Domain.Common.Aggregate.ValueObjects
{
    public class DateValueObject
    {
        public int Year { get; set; }
        public int Month { get; set; }
        public int Day { get; set; }
    }
}

namespace Bratalor.Central.Cloud.Domain.Common.Validators
{
    public static class HandCradleSerialNumberValidator
    {
        /// <summary>
        /// Drops spaces and dashes and upper-cases the rest, which must then be 6 to 20 letters
        /// and digits.
        /// </summary>
        public static string NormalizeAndValidate(string serialNumber)
        {
            var normalized = Regex.Replace(serialNumber ?? "", "[\\s-]", "").ToUpperInvariant();
            if (!Regex.IsMatch(normalized, "^[A-Z0-9]{6,20}$"))
            {
                throw new ArgumentException($"'{serialNumber}' is not a hand cradle serial number.", nameof(serialNumber));
            }

            return normalized;
        }
    }
}
