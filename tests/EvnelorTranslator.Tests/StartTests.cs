using System;
using System.Linq;
using Evnelor.Translator.Common;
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
            var get = typeof(GSP).GetMethod(nameof(GSP.Get));
            foreach (var type in expected)
            {
                Assert.True(get.MakeGenericMethod(type).Invoke(null, null) != null, type.Name + " is not registered");
            }
            Assert.Equal("Evnelor.Translator.Services.SettingsService", ServiceFixture.ServiceTypes.First().Split(',')[0]);
        }
    }
}
