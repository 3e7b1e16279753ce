/*
 * Wraps an exception's Data dictionary for typed lookups by round-tripping it through
 * System.Text.Json. The constructor turns the entries into JSON elements, and GetValue
 * re-serializes one element and deserializes it as the requested type. HasError compares the entry
 * stored under "Error" with a given name.
 */
using System.Collections;
using System.Collections.Generic;
using System.Text.Json;

namespace Bratalor.Central.Store.Domain.Common.Exceptions
{
    public class ExceptionDataReader
    {
        private IDictionary<string, object> data;

        public ExceptionDataReader(IDictionary dataDictionary)
        {
            // A null dictionary gives an empty reader, so later lookups return defaults instead of
            // throwing.
            if (dataDictionary == null)
            {
                data = new Dictionary<string, object>();
                return;
            }

            var dataAsJson = JsonSerializer.Serialize(dataDictionary);

            if (string.IsNullOrEmpty(dataAsJson))
            {
                data = new Dictionary<string, object>();
                return;
            }

            data = JsonSerializer.Deserialize<IDictionary<string, object>>(dataAsJson);
        }

        public T GetValue<T>(string key)
        {
            if (!data.ContainsKey(key))
            {
                // A missing key yields default(T), such as null for string or 0 for int.
                return default;
            }

            var json = JsonSerializer.Serialize(data[key]);

            if (string.IsNullOrEmpty(json))
            {
                return default;
            }

            return JsonSerializer.Deserialize<T>(json);
        }

        public bool ContainsKey(string key) => data.ContainsKey(key);

        public bool HasError(string errorName)
        {
            if (string.IsNullOrEmpty(errorName))
            {
                return false;
            }

            var code = GetErrorName();

            if (string.IsNullOrEmpty(code))
            {
                return false;
            }

            // The comparison ignores case, so an Error entry of "notfound" matches "NotFound".
            return string.Equals(code, errorName, System.StringComparison.InvariantCultureIgnoreCase);
        }

        public string GetErrorName() => GetValue<string>("Error");
    }
}
