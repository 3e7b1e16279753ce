// Stands in for the outside package SyroRix.CloudCore.Domain: only the members that the library
// and the back end's replacement call.
namespace SyroRix.CloudCore.Domain
{
    public static class RequiredStringValidator
    {
        public static void Validate(string value, string name)
        {
            if (string.IsNullOrEmpty(value))
            {
                throw new ArgumentException($"{name} is required.", name);
            }
        }
    }
}

namespace SyroRix.CloudCore.Domain.Exceptions
{
    public class OptimisticConcurrencyException : Exception
    {
        public OptimisticConcurrencyException(string message) : base(message)
        {
        }
    }

    public class ObjectNotFoundException : Exception
    {
        public ObjectNotFoundException(string message) : base(message)
        {
        }
    }
}
