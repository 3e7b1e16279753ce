/*
 * Exception that carries a target URI, letting a load step ask its caller to redirect instead of
 * failing. Uri can be set only through the constructors, and the parameterless and serialization
 * constructors leave it null.
 */
using System;
using System.Runtime.Serialization;
using SyroRix.CloudCore.Domain;

namespace Bratalor.Central.Store.Domain.Common.Exceptions
{
    [Serializable]
    public class NavigationException : Exception
    {
        private string uri;

        public string Uri
        {
            get => uri;
            private set
            {
                RequiredStringValidator.Validate(value, nameof(Uri));
                uri = value;
            }
        }

        public NavigationException()
        {
        }

        public NavigationException(string uri) : base("Navigation Exception")
        {
            Uri = uri;
        }

        public NavigationException(string uri, Exception innerException) : base("Navigation Exception", innerException)
        {
            Uri = uri;
        }

        protected NavigationException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
