/*
 * Runs a promotional dialog that shows a carousel of ten localized slides, advanced automatically
 * every flipInterval milliseconds by a background thread. The radio buttons and the flip view are
 * kept in step through each radio button's Grid column, which serves as its slide index. Choosing
 * one of the two buttons records an analytics event, sets a public flag and closes the dialog, so
 * the caller reads RedClicked or BlueClicked afterwards. Closing the window clears continueFlip,
 * which ends the auto-flip loop.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using Evnelor.Translator.Common;

namespace Evnelor.Translator.WPF
{
    public partial class PurchaseSliderWindow
    {
        /// <summary>
        /// Set together with DialogResult in btnRed_Click, so a caller can tell which button closed
        /// the dialog once it returns.
        /// </summary>
        public bool RedClicked { get; private set; } = false;

        public bool BlueClicked { get; private set; } = false;

        private readonly IAnalyticsService _analyticsService = GSP.Get<IAnalyticsService>();

        private readonly List<Slide> _slides = new List<Slide>();

        /// <summary>
        /// Starts at -1 because nothing has been selected before the first slide; each match in
        /// flipView_SelectionChanged moves _curIndex into it.
        /// </summary>
        private int _prevIndex;

        private int _curIndex;

        /// <summary>
        /// Read by the auto-flip thread on every loop pass and cleared by
        /// PropositionWindow_OnClosed; the loop sees the change only after its current sleep ends.
        /// </summary>
        private bool continueFlip = true;

        /// <summary>
        /// Milliseconds, as passed to Thread.Sleep, so slides change roughly every three seconds.
        /// </summary>
        private int flipInterval = 3000;

        public PurchaseSliderWindow()
        {
            this.CanScale = true;
            this.InitializeComponent();
            _analyticsService?.RecordPageView("Promotion screen");
            // The negative top margin moves the button up by 50 units.
            btnRed.Margin = new Thickness(0, -50, 0, 0);
            // TryFindResource returns null for a missing key, which leaves the button with no
            // content instead of throwing.
            btnRed.Content = Application.Current.TryFindResource("_loc_purchase_buy");
            btnBlue.Content = Application.Current.TryFindResource("_loc_purchase_activate_programm");
            _prevIndex = -1;
            _curIndex = 0;
            // The window is its own binding source, so the XAML can bind to Slides.
            DataContext = this;

            // Interpolating the resource gives an empty string rather than null when a key is
            // missing. List order is the slide index, and the first slide is 0, so it must match
            // the Grid columns of the radio buttons.
            _slides.Add(new Slide
            {
                Header = $"{Application.Current.TryFindResource("_loc_offer_title_0")}",
                Details = $"{Application.Current.TryFindResource("_loc_offer_subtitle_0")}",
                Image = "/Translator.WPF;component/Resources/Proposition/1_Translate_Offline.jpg"
            });

            _slides.Add(new Slide
            {
                Header = $"{Application.Current.TryFindResource("_loc_offer_title_1")}",
                Details = $"{Application.Current.TryFindResource("_loc_offer_subtitle_1")}",
                Image = "/Translator.WPF;component/Resources/Proposition/2_Translate_Files.jpg",
            });

            _slides.Add(new Slide
            {
                Header = $"{Application.Current.TryFindResource("_loc_offer_title_2")}",
                Details = $"{Application.Current.TryFindResource("_loc_offer_subtitle_2")}",
                Image = "/Translator.WPF;component/Resources/Proposition/3_Translate_Websites.jpg"
            });

            _slides.Add(new Slide
            {
                Header = $"{Application.Current.TryFindResource("_loc_offer_title_3")}",
                Details = $"{Application.Current.TryFindResource("_loc_offer_subtitle_3")}",
                Image = "/Translator.WPF;component/Resources/Proposition/4_Translate_Photo.jpg"
            });

            _slides.Add(new Slide
            {
                Header = $"{Application.Current.TryFindResource("_loc_offer_title_4")}",
                Details = $"{Application.Current.TryFindResource("_loc_offer_subtitle_4")}",
                Image = "/Translator.WPF;component/Resources/Proposition/5_Translate_Voice.jpg"
            });

            _slides.Add(new Slide
            {
                Header = $"{Application.Current.TryFindResource("_loc_offer_title_5")}",
                Details = $"{Application.Current.TryFindResource("_loc_offer_subtitle_5")}",
                Image = "/Translator.WPF;component/Resources/Proposition/6_Translate_Phone_Calls.jpg"
            });

            _slides.Add(new Slide
            {
                Header = $"{Application.Current.TryFindResource("_loc_offer_title_6")}",
                Details = $"{Application.Current.TryFindResource("_loc_offer_subtitle_6")}",
                Image = "/Translator.WPF;component/Resources/Proposition/7_Sync_Bookmarks.jpg"
            });

            _slides.Add(new Slide
            {
                Header = $"{Application.Current.TryFindResource("_loc_offer_title_7")}",
                Details = $"{Application.Current.TryFindResource("_loc_offer_subtitle_7")}",
                Image = "/Translator.WPF;component/Resources/Proposition/8_Dictionary.jpg"
            });

            _slides.Add(new Slide
            {
                Header = $"{Application.Current.TryFindResource("_loc_offer_title_8")}",
                Details = $"{Application.Current.TryFindResource("_loc_offer_subtitle_8")}",
                Image = "/Translator.WPF;component/Resources/Proposition/9_All_Devices.jpg"
            });

            _slides.Add(new Slide
            {
                Header = $"{Application.Current.TryFindResource("_loc_offer_title_9")}",
                Details = $"{Application.Current.TryFindResource("_loc_offer_subtitle_9")}",
                Image = "/Translator.WPF;component/Resources/Proposition/10_Translate_Any_App.jpg"
            });
        }

        /// <summary>
        /// Exposes the same list instance the constructor filled, for binding.
        /// </summary>
        public List<Slide> Slides => _slides;

        private void btnRed_Click(object sender, RoutedEventArgs e)
        {
            _analyticsService?.RecordEvent("App Purchase screen", "Click Buy Web");
            // Chained assignment: RedClicked becomes true first, then DialogResult is set to true,
            // which closes a window shown as a dialog.
            DialogResult = RedClicked = true;
        }

        private void btnBlue_Click(object sender, RoutedEventArgs e)
        {
            _analyticsService?.RecordEvent("App Purchase screen", "Click Activation");
            DialogResult = BlueClicked = true;
        }

        private void RadioButton_Checked(object sender, RoutedEventArgs e)
        {
            // A radio button's column doubles as its slide index, so the button in column 3
            // selects the fourth slide.
            int columnIndex = Grid.GetColumn(sender as UIElement);
            flipView.SelectedIndex = columnIndex;
        }

        private void flipView_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Every child of rbGrid is cast to RadioButton, so the grid must hold only radio
            // buttons.
            foreach (RadioButton child in rbGrid.Children)
            {
                int currentIndex = Grid.GetColumn(child);
                // During the wrap in autoflip, SelectedIndex is briefly -1; no column matches that
                // value, so nothing changes until the 0 arrives.
                if (flipView.SelectedIndex == currentIndex)
                {
                    child.IsChecked = true;
                    _prevIndex = _curIndex;
                    _curIndex = currentIndex;
                    break;
                }
            }
        }

        private void PropositionWindow_OnLoaded(object sender, RoutedEventArgs e)
        {
            // This is a separate thread because the loop blocks in Thread.Sleep. Each flip is
            // marshalled back to the UI thread through the dispatcher.
            // As a background thread it does not keep the process alive after shutdown.
            Thread a = new Thread(new ThreadStart(autoflip)) { IsBackground = true };
            a.Start();
        }

        private void PropositionWindow_OnClosed(object sender, EventArgs e)
        {
            continueFlip = false;
        }

        private void autoflip()
        {
            while (continueFlip)
            {
                // Sleeps on the background thread, so the UI thread is not blocked.
                Thread.Sleep(flipInterval);
                // Invoke runs the step synchronously on the UI thread, because flipView may only
                // be touched there. The null-conditionals skip the step when no application or
                // dispatcher is available.
                Application.Current?.Dispatcher?.Invoke(new Action(() =>
                {
                    // Wraps at the last slide: with 10 slides, index 9 goes to -1 and then to 0.
                    // This raises two separate selection changes rather than one.
                    if (flipView.SelectedIndex == _slides.Count - 1)
                    {
                        flipView.SelectedIndex = -1;
                        flipView.SelectedIndex = 0;
                    }
                    else
                    {
                        // Steps forward one slide, for example from 4 to 5.
                        flipView.SelectedIndex += 1;
                    }
                }));
            }
        }
    }
}
