/*
 * Gates application activation. A WMI query rejects virtual machines; otherwise a modal
 * ActivationWindow collects sign-in details and an optional activation code, which is then sent to
 * the activation service. ActivateApp is the entry point: it calls IsVirtualSystem first and shows
 * the dialog only when that returns false. It calls ActivateLicense only after the dialog closes
 * with a true result and a non-blank code. Services come from GSP.Get, and every outcome is
 * reported through message boxes owned by the main window.
 */
using System;
using System.Management;
using System.Threading.Tasks;
using System.Windows;
using Evnelor.Translator.Common;
using Evnelor.Translator.Services;

namespace Evnelor.Translator.WPF
{
    public static class ActivationHelper
    {
        /// <summary>
        /// Detect virtual system
        /// </summary>
        /// <returns></returns>
        private static bool IsVirtualSystem()
        {
            // Queries Win32_ComputerSystem; each returned object is checked in turn, and the first
            // match ends the search.
            using (var mosSystemInfo = new ManagementObjectSearcher("Select * from Win32_ComputerSystem"))
            {
                using (var moCollection = mosSystemInfo.Get())
                {
                    foreach (ManagementBaseObject mo in moCollection)
                    {
                        // Both values are lowercased so the substring tests below ignore case; for
                        // example a model of "VMware Virtual Platform" becomes "vmware virtual
                        // platform" and matches on "virtual".
                        string manufacturer = mo["Manufacturer"].ToString().ToLowerInvariant();
                        string model = mo["Model"].ToString().ToLowerInvariant();

                        Logger.Log?.Info($"IsVirtualSystem Info: manufacturer - {manufacturer}, model - {model}");

                        // A machine counts as virtual if "virtual" appears in the model or
                        // manufacturer, or "vmware" in the manufacturer; anything else, or an
                        // empty result set, falls through to false.
                        if ((model.Contains("virtual") || manufacturer.Contains("virtual")) ||
                            (manufacturer.Contains("vmware")))
                        {
                            Logger.Log?.Info($"IsVirtualSystem result: {true}");
                            return true;
                        }
                    }
                }
            }

            Logger.Log?.Info($"IsVirtualSystem result: {false}");
            return false;
        }

        /// <summary>
        /// Returns true whenever the dialog closes with DialogResult true, whatever ActivateLicense
        /// then reports for the code. Any exception thrown here, including from the WMI query, the
        /// dialog or the licence call, is caught and shown in an error box. The return value then
        /// stays at whatever isActivated held when the exception was thrown.
        /// </summary>
        public static async Task<bool> ActivateApp()
        {
            bool isActivated = false;
            try
            {
                //TM-425: Offline activation with code not work
                //There is check for the virtual system for prevent start/activating app on virtual computers,
                //but with user mistakes app could never activate on clear computers if it was run just once before on a virtual system
                //User could request special activation code to activate a complete version, so software protection safe for us
                bool isVirtualSystem = IsVirtualSystem();
                if (isVirtualSystem)
                {
                    // On a virtual machine the dialog is never shown and false is returned at
                    // once.
                    MessageBox.Show(Application.Current.MainWindow,
                        $"{Application.Current.TryFindResource("VirtualActivationWarning")}",
                        $"{Application.Current.TryFindResource("msgInfoTitle")}",
                        MessageBoxButton.OK, MessageBoxImage.Information);
                    return false;
                }

                // show window
                var activationWindow = new ActivationWindow
                {
                    Owner = Application.Current?.MainWindow,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner
                };

                var analyticsService = GSP.Get<IAnalyticsService>();
                // With no analytics service registered, the null-conditional call just skips the
                // page view.
                analyticsService?.RecordPageView("activation");

                // ShowDialog blocks until the dialog closes; the view model sets DialogResult to
                // true only after a stored or logged-in user is found, and closing the window any
                // other way gives false or null.
                bool? activateResult = activationWindow.ShowDialog();
                if (activateResult.HasValue && activateResult.Value)
                {
                    isActivated = true;
                    // With the user signed in, a code typed in the dialog goes to the licence
                    // check, whose answer is shown once the dialog has closed.
                    if (!string.IsNullOrWhiteSpace(activationWindow.Model.ActivationCode))
                        await ActivateLicense(activationWindow.Model.ActivationCode);
                }
            }
            catch (Exception exception)
            {
                MessageBox.Show(Application.Current.MainWindow,
                    $"{Application.Current.TryFindResource("_loc_activate_purchase_failed")} {exception.Message}\n{Application.Current.TryFindResource("msgDetailsContent")} {exception.ToString()}",
                    $"{Application.Current.TryFindResource("_loc_alert_title_error")}",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }

            return isActivated;
        }

        /// <summary>
        /// Sends the code to ActivateSerialKey and maps the returned status to a message. Valid
        /// saves the activation data, shows the expiry date and records a purchase event.
        /// AlreadyUsed and Expired show their own notices. A null response, null Data or any other
        /// status shows the generic failure box. If no activation service is registered, nothing is
        /// shown at all.
        /// </summary>
        private static async Task ActivateLicense(string activationCode)
        {
            bool showError = false;

            IActivationService activationService = GSP.Get<IActivationService>();
            if (activationService != null)
            {
                ActivationResponse response = await activationService.ActivateSerialKey(activationCode);
                if (response?.Data != null)
                {
                    if (response.Data.ActivationStatus == ActivationStatus.Valid)
                    {
                        ISettingsService settingsService = GSP.Get<ISettingsService>();
                        // Activation data is saved only for a Valid status, and before the success
                        // message appears.
                        settingsService?.SaveActivationData(response.Data);

                        MessageBox.Show(Application.Current.MainWindow,
                                        $"{Application.Current.TryFindResource("_loc_purchase_programm_activated")} {Application.Current.TryFindResource("txtLicenseExpirationDate")} {response.Data.ExpiredDateTime.ToLongDateString()}",
                                        $"{Application.Current.TryFindResource("msgInfoTitle")}",
                                        MessageBoxButton.OK, MessageBoxImage.Information);

                        IAnalyticsService analyticsService = GSP.Get<IAnalyticsService>();
                        analyticsService?.RecordEvent("Purchase", "Add License Key");
                    }
                    else if (response.Data.ActivationStatus == ActivationStatus.AlreadyUsed)
                    {
                        MessageBox.Show(Application.Current.MainWindow,
                                        $"{Application.Current.TryFindResource("txtSerialKeyUsed")}",
                                        $"{Application.Current.TryFindResource("msgInfoTitle")}",
                                        MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                    else if (response.Data.ActivationStatus == ActivationStatus.Expired)
                    {
                        MessageBox.Show(Application.Current.MainWindow,
                                        $"{Application.Current.TryFindResource("txtSerialKeyExpired")}",
                                        $"{Application.Current.TryFindResource("msgInfoTitle")}",
                                        MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                    else
                    {
                        showError = true;
                    }
                }
                else
                {
                    showError = true;
                }
            }

            if (showError)
            {
                MessageBox.Show(Application.Current.MainWindow,
                                $"{Application.Current.TryFindResource("_loc_activate_purchase_failed")}",
                                $"{Application.Current.TryFindResource("_loc_alert_title_error")}",
                                MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
