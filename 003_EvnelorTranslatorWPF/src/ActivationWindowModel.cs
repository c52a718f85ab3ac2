/*
 * Holds the non-UI side of activation: the stored user from the settings service, the store link
 * from the activation service config, and the login call.
 */
using System.Diagnostics;
using System.Net;
using System.Security;
using System.Threading.Tasks;
using Evnelor.Translator.Common;

namespace Evnelor.Translator.WPF
{
    public class ActivationWindowModel
    {
        private readonly IActivationService _activationService;
        private readonly string _purchaseLicenseUrl;
        private readonly System.Lazy<UserInfo> _userInfo;

        public ActivationWindowModel(IActivationService activationService, ISettingsService settingsService)
        {
            _activationService = activationService;
            // User info is read from settings only on the first access of UserInfo, not in the
            // constructor.
            _userInfo = new System.Lazy<UserInfo>(() => settingsService.GetUserInfo());
            // The store link is read once here; a null config or missing link leaves it null,
            // which disables purchasing.
            _purchaseLicenseUrl = _activationService.GetBackensterConfig()?.Config?.OurSiteStoreLink;
        }

        public bool CanPurchaseLicense => !string.IsNullOrWhiteSpace(_purchaseLicenseUrl);
        /// <summary>
        /// Credentials are needed when no user is stored or the stored email is null, empty or
        /// whitespace.
        /// </summary>
        public bool IsCredentialsRequired => string.IsNullOrWhiteSpace(UserInfo?.Email);
        public UserInfo UserInfo => _userInfo.Value;

        public void PurchaseLicense()
        {
            if (!string.IsNullOrEmpty(_purchaseLicenseUrl))
            {
                Process.Start(_purchaseLicenseUrl);
            }
        }

        public async Task<UserInfo> Login(string email, SecureString securePassword)
        {
            // NetworkCredential turns the SecureString into a plain string for the service call. A
            // null response or null Data yields a null user, which the view model treats as a
            // failed login.
            var response = await _activationService.Login(email, new NetworkCredential(string.Empty, securePassword).Password);
            return response?.Data?.User;
        }
    }
}
