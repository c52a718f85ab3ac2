using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading.Tasks;
using Evnelor.Translator.Common;
using Evnelor.Translator.Services;
using Xunit;

namespace Evnelor.Translator.Tests
{
    /// <summary>
    /// Accounts, favourites, licence and store through the stand-in. Each test signs out and removes
    /// the activation file afterwards, so no other test runs signed in or paid.
    /// </summary>
    [Collection("services")]
    public class AccountTests : IAsyncLifetime
    {
        /// <summary>
        /// One password shared by SignUp and the login test, which signs in again with this value.
        /// </summary>
        private const string Password = "secret1";

        private static IActivationService Accounts => GSP.Get<IActivationService>();

        private static ISettingsService Settings => GSP.Get<ISettingsService>();

        private static IOnlineTranslationService Online => GSP.Get<IOnlineTranslationService>();

        /// <summary>
        /// The "N" format gives 32 hex digits with no hyphens, so every call yields an unused
        /// address. A reused one would get REGISTRATION__EMAIL_ALREADY_TAKEN instead of a new
        /// account.
        /// </summary>
        private static string NewEmail() => $"user{Guid.NewGuid():N}@example.com";

        private static async Task<string> SignUp()
        {
            var email = NewEmail();
            // Asserting 200 here makes a failed registration stop the test at sign-up rather than
            // at a later, less telling assertion.
            Assert.Equal(200, (await Accounts.RegisterUser("Tester", email, Password)).StatusCode);
            return email;
        }


        /// <summary>
        /// Looks up a private instance field by name; if the name is wrong it returns null and the
        /// caller's GetValue or SetValue throws NullReferenceException.
        /// </summary>
        private static FieldInfo Field<T>(string name) => typeof(T).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance);

        /// <summary>
        /// Builds a holder for the current disk only to read its private _ad field as the file
        /// path, then disposes the holder.
        /// </summary>
        private static string ActivationFile
        {
            get
            {
                using (var holder = new ActivationDataHolder(new DiskInfoProvider()))
                {
                    return (string)Field<ActivationDataHolder>("_ad").GetValue(holder);
                }
            }
        }

        public Task InitializeAsync() => Task.CompletedTask;

        /// <summary>
        /// xUnit calls this after every test, passed or failed; it signs out, clears saved
        /// activation in settings and deletes the file.
        /// </summary>
        public async Task DisposeAsync()
        {
            await Accounts.Logout();
            Settings.SaveActivationData(null);
            File.Delete(ActivationFile);
        }

        [Fact]
        public async Task RegisterSignsInAndTheSameEmailAgainGivesTheCodeTheWpfChecks()
        {
            var email = NewEmail();
            var response = await Accounts.RegisterUser("Tester", email, Password);
            Assert.False(string.IsNullOrWhiteSpace(response.Data.BearerToken));
            // The token returned by registration is also the stored login token, so registering
            // leaves the user signed in.
            Assert.Equal(response.Data.BearerToken, Settings.GetLoginToken());
            Assert.Equal(email, Settings.GetUserInfo().Email);

            var again = await Accounts.RegisterUser("Tester", email, Password);
            Assert.Equal("REGISTRATION__EMAIL_ALREADY_TAKEN", again.ErrorCode);
            // The code alone, so the program offers to send the password.
            Assert.Null(again.ErrorMessage);
        }

        [Fact]
        public async Task LoginKeepsTokenAndUserAWrongPasswordKeepsNothingAndPasswordRecoveryReachesTheServer()
        {
            var email = await SignUp();
            await Accounts.Logout();

            // A failed login must return a message and leave no token or user behind.
            var wrong = await Accounts.Login(email, "wrong");
            Assert.False(string.IsNullOrWhiteSpace(wrong.ErrorMessage));
            Assert.True(string.IsNullOrEmpty(Settings.GetLoginToken()));
            Assert.Null(Settings.GetUserInfo());

            var login = await Accounts.Login(email, Password);
            Assert.Equal(login.Data.BearerToken, Settings.GetLoginToken());
            Assert.Equal(email, Settings.GetUserInfo().Email);
            Assert.Equal(email, (await Accounts.GetUserInfo()).Data.Email);

            // Only non-null is checked on the result; the real check is the JSON body the fixture
            // recorded for passwordForgot.
            Assert.NotNull(await Accounts.RecoverPassword(email));
            Assert.Contains($"\"email\":\"{email}\"", ServiceFixture.Received("passwordForgot"));
        }

        [Fact]
        public async Task LogoutClearsTokenAndUserAndRaisesTheLoginStatus()
        {
            await SignUp();
            bool? status = null;
            // status starts as null so that Assert.False below also fails when the event was never
            // raised.
            EventHandler<bool> handler = (s, signedIn) => status = signedIn;
            // The event is static, so the handler is removed in finally to keep it from firing in
            // later tests.
            SettingsService.OnLoginStatusChanged += handler;
            try
            {
                Assert.True(await Accounts.Logout());
            }
            finally
            {
                SettingsService.OnLoginStatusChanged -= handler;
            }
            Assert.False(status);
            Assert.True(string.IsNullOrEmpty(Settings.GetLoginToken()));
            Assert.Null(Settings.GetUserInfo());
        }

        [Fact]
        public async Task FavouritesAreAddedListedAndDeletedForTheSignedInUser()
        {
            await SignUp();
            var id = await Online.AddFavourite(1000, "cat", "Katze", "en_GB", "de_DE");
            Assert.True(id > 0);
            var listed = (await Online.GetFavourites(1000, 0)).Data.Favorites.Single();
            // Comparing two object arrays checks all five fields in one assertion, element by
            // element.
            Assert.Equal(new object[] { id, "cat", "Katze", "en_GB", "de_DE" }, new object[] { listed.Id, listed.TextFrom, listed.TextTo, listed.LanguageFrom, listed.LanguageTo });

            Assert.True(await Online.DeleteFavourite(id));
            Assert.Empty((await Online.GetFavourites(1000, 0)).Data.Favorites);
        }

        [Fact]
        public async Task SignedOutFavouritesGiveZeroNullAndFalse()
        {
            await SignUp();
            var id = await Online.AddFavourite(1000, "dog", "Hund", "en_GB", "de_DE");
            await Accounts.Logout();

            // Signed out, the same calls return 0, null and false rather than throwing.
            Assert.Equal(0, await Online.AddFavourite(1000, "dog", "Hund", "en_GB", "de_DE"));
            Assert.Null(await Online.GetFavourites(1000, 0));
            Assert.False(await Online.DeleteFavourite(id));
        }

        [Fact]
        public async Task SerialKeyIsRefusedByTheLicenceCheckAndNothingMakesTheProgramPaid()
        {
            await SignUp();
            var key = "KEY-" + Guid.NewGuid().ToString("N");
            var response = await Accounts.ActivateSerialKey(key);

            Assert.NotEqual(ActivationStatus.Valid, response?.Data?.ActivationStatus);
            // The serialCheck body must carry the key and the signed-in user's id, in that order,
            // with no spaces between them.
            Assert.Contains($"\"serialKey\":\"{key}\",\"userId\":\"{Settings.GetUserInfo().Id}\"", ServiceFixture.Received("serialCheck"));
            Assert.False(File.Exists(ActivationFile));
            Assert.False(await Settings.GetIsPaidVersion());
            Assert.NotEqual(true, (await Settings.GetActivationInfo()).IsActivated);
        }

        [Fact]
        public async Task StoreTokenAndReceiptGetTheUnpaidAnswerAndTheProgramStaysUnpaid()
        {
            await SignUp();
            // Accounts is cast to the concrete service to reach its store methods.
            var store = (CylaniaTranslationService)Accounts;
            var receipt = "receipt-" + Guid.NewGuid().ToString("N");

            // An empty string is the unpaid answer for both the store token and the receipt check.
            Assert.Equal(string.Empty, await store.GetWindowsOneStoreToken());
            Assert.Equal(string.Empty, await store.VerifyWindowsReceipt(receipt));
            var received = ServiceFixture.Received("store");
            Assert.Contains("\"tokenType\":\"purchase\"", received);
            Assert.Contains($"\"b2bToken\":\"{receipt}\"", received);
            Assert.False(await Settings.GetIsPaidVersion());
        }

        /// <summary>
        /// The paid rule on data only this test saves, read back from the file by a new
        /// SettingsService as at the next start: an expiry later than the server's time is paid,
        /// an earlier one is not, and data saved for another disk does not count.
        /// </summary>
        [Theory]
        [InlineData(1, false, true)]
        [InlineData(-1, false, false)]
        [InlineData(1, true, false)]
        public async Task SavedActivationIsPaidWhileLaterThanTheServersTimeAndOnlyOnItsDisk(int days, bool otherDisk, bool paid)
        {
            // Expiry is set relative to the server's time, not the local clock: days 1 lands after
            // it, -1 before it.
            var data = new ActivationData { ExpiredDateTime = Accounts.GetActualUtcTime().AddDays(days), ActivationStatus = ActivationStatus.Valid };
            if (otherDisk)
            {
                var disk = new DiskInfoProvider();
                // Appending to the private disk info makes the holder save data tied to a
                // different disk. This is why the row (1, true, false) is unpaid despite a later
                // expiry.
                Field<DiskInfoProvider>("_diskInfo").SetValue(disk, disk.GetSystemDiskInfo() + ";another disk");
                using (var holder = new ActivationDataHolder(disk))
                {
                    holder.SaveActivationData(data);
                }
            }
            else
            {
                Settings.SaveActivationData(data);
            }

            // A fresh SettingsService has to read the saved file instead of using state already
            // held by the shared service.
            var settings = new SettingsService();
            Assert.Equal(paid, await settings.GetIsPaidVersion());
            Assert.Equal(paid, (await settings.GetActivationInfo()).IsActivated);
        }
    }
}
