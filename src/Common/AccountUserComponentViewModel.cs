/*
 * Builds the signed-in user's display data from a claims principal: Load reads the picture, email
 * and name claims, falls back from name to email, and then raises DataChanged so a listening view
 * redraws.
 */
using System.Linq;
using System.Security.Claims;
using Bratalor.Central.Store.Domain.Checkouts;

namespace Bratalor.Central.Store.Domain.Common
{
    public class AccountUserComponentViewModel : BaseViewModel
    {
        private readonly IShoppingCartService shoppingCartService;
        #region Constructors
        public AccountUserComponentViewModel(IShoppingCartService shoppingCartService)
        {
            this.shoppingCartService = shoppingCartService;
        }
        #endregion Constructors

        #region Public Properties
        public string? UserName { get; private set; }
        public string? UserPicture { get; private set; }

        public bool IsUserLoading { get; private set; }
        #endregion Public Properties

        #region Public Methods
        /// <summary>
        /// A null principal leaves UserName and UserPicture null. Claim types are matched by exact,
        /// case-sensitive string comparison, and the first match wins when a type repeats.
        /// </summary>
        public void Load(ClaimsPrincipal? claimsPrincipal)
        {
            // IsUserLoading is true only while this synchronous method runs.
            this.IsUserLoading = true;

            this.UserPicture = claimsPrincipal?.Claims.Where(c => c.Type.Equals("picture")).Select(c => c.Value).FirstOrDefault();
            var email = claimsPrincipal?.Claims.Where(c => c.Type.Equals("email")).Select(c => c.Value).FirstOrDefault();
            this.UserName = claimsPrincipal?.Claims.Where(c => c.Type.Equals("name")).Select(c => c.Value).FirstOrDefault() ?? email;

            this.IsUserLoading = false;

            this.DataChanged();
        }
        #endregion Public Methods
    }
}
