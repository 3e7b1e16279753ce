/*
 * Reads the user id from an authentication state. For an authenticated principal it returns the
 * value of the first "sub" claim; otherwise, or when no such claim exists, it returns null.
 */
using Microsoft.AspNetCore.Components.Authorization;
using System.Linq;

namespace Bratalor.Central.Store.Domain.Common.Extensions
{
    public static class AuthenticationStateExtensions
    {
        public static string GetUserId(this AuthenticationState authenticationState)
        {
            var principal = authenticationState.User;
            var isAuthenticated = principal.Identity.IsAuthenticated;

            string userKey = null;

            if (isAuthenticated)
            {
                userKey = principal?.Claims
                    .Where(c => c.Type.Equals("sub"))
                    .Select(c => c.Value)
                    .FirstOrDefault();
            }

            return userKey;
        }
    }
}
