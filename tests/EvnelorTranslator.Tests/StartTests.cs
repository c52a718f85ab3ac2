/*
 * Checks that loading the services from App.config registers an implementation under each of ten
 * service interfaces. It also checks that a downloads folder set through the settings service is
 * read back by a newly created SettingsService. The shared "services" fixture has already loaded
 * the services before these tests run.
 */
using System;
using System.IO;
using System.Linq;
using Evnelor.Translator.Common;
using Evnelor.Translator.Services;
using Xunit;

namespace Evnelor.Translator.Tests
{
    [Collection("services")]
    public class StartTests
    {
        [Fact]
        public void ServicesOfTheAppConfigAreFoundUnderTheirInterfaces()
        {
            var expected = new[]
            {
                typeof(ISettingsService), typeof(IOnlineTranslationService), typeof(IModelDownloader), typeof(IActivationService),
                typeof(IOfflineTranslationService), typeof(ILanguagePairsService), typeof(IImageTranslationService), typeof(IImageOfflineTranslationService),
                typeof(IDictionaryService), typeof(IAnalyticsService)
            };
            // GSP.Get is generic, so reflection builds a closed version for each interface type in
            // order to call it in a loop.
            var get = typeof(GSP).GetMethod(nameof(GSP.Get));
            foreach (var type in expected)
            {
                // Invoke takes a null target and no arguments because Get is static and
                // parameterless.
                Assert.True(get.MakeGenericMethod(type).Invoke(null, null) != null, type.Name + " is not registered");
            }
            // Entries are assembly-qualified, so only the part before the first comma is compared;
            // SettingsService must be listed first.
            Assert.Equal("Evnelor.Translator.Services.SettingsService", ServiceFixture.ServiceTypes.First().Split(',')[0]);
        }

        [Fact]
        public void AChosenDownloadsFolderIsKeptAtTheNextStart()
        {
            // The current folder is saved and set back in finally so that the existing setting
            // survives the test.
            var saved = GSP.Get<ISettingsService>().GetDownloadsFolder();
            var chosen = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(chosen);
            try
            {
                GSP.Get<ISettingsService>().SetDownloadsFolder(chosen);

                // As at the next start: the settings service is created again.
                Assert.Equal(chosen, new SettingsService().GetDownloadsFolder());
            }
            finally
            {
                GSP.Get<ISettingsService>().SetDownloadsFolder(saved);
                // Removed recursively only after the setting has been restored.
                Directory.Delete(chosen, true);
            }
        }
    }
}
