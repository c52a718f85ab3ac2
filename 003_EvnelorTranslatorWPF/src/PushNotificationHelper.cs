using System.Threading.Tasks;
using Evnelor.Translator.Services;

namespace Evnelor.Translator.WPF
{
    public static class PushNotificationHelper
    {
        /// <summary>
        /// Subscribes the program to push notifications at start-up. The desktop program has no
        /// push channel, so news reach it through the backend's news list instead, and this only
        /// notes that.
        /// </summary>
        public static Task SubscribeNotification()
        {
            Logger.Log?.Info("Push notifications: no channel on this platform, news come from the news list");
            return Task.CompletedTask;
        }
    }
}
