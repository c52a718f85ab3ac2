/*
 * Shows a five-slide introduction window whose slides come from localized application resources
 * and bind through the window's own DataContext. The flipView selector and the radio buttons in
 * rbGrid stay in step: a button's grid column is the slide index it selects, and each selection
 * change checks the matching button. Selection changes, close and skip are recorded under one
 * screen name with one-based slide numbers. Arrow keys move between slides, and the top border
 * drags the window.
 */
using Evnelor.Translator.Common;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Evnelor.Translator.WPF
{
    /// <summary>
    /// Interaction logic for FlipViewWindow.xaml
    /// </summary>
    public partial class FlipViewWindow : Window
    {
        private const string ScreenName = "Intro screen";
        /// <summary>
        /// May be null; every use goes through the null-conditional operator, so analytics is
        /// skipped when it is null.
        /// </summary>
        private readonly IAnalyticsService _analyticsService = GSP.Get<IAnalyticsService>();

        /// <summary>
        /// Slides list
        /// </summary>
        public List<Slide> Slides { get; } = new List<Slide>();
        /// <summary>
        /// Set by a left press on the top border and cleared on the next mouse move, so a drag must
        /// start on that border.
        /// </summary>
        private bool _mouseDown;

        private int _prevIndex;
        private int _curIndex;

        /// <summary>
        /// FlipViewWindow constructor
        /// </summary>
        public FlipViewWindow()
        {
            InitializeComponent();
            // The selection handler shifts both indices before comparing them, so selecting slide
            // 0 first sets both to 0 and logs "Screen 1".
            _prevIndex = -1;
            _curIndex = 0;
            DataContext = this;

            Slides.Add(new Slide { Header = $"{Application.Current.TryFindResource("_loc_intro_page1_title")}", Details = $"{Application.Current.TryFindResource("_loc_intro_page1_description")}", Image = "/Translator.WPF;component/Resources/Intro/Intro1.png" });
            Slides.Add(new Slide { Header = $"{Application.Current.TryFindResource("_loc_intro_page2_title")}", Details = $"{Application.Current.TryFindResource("_loc_intro_page2_description")}", Image = "/Translator.WPF;component/Resources/Intro/Intro2.png" });
            Slides.Add(new Slide { Header = $"{Application.Current.TryFindResource("_loc_intro_page3_title")}", Details = $"{Application.Current.TryFindResource("_loc_intro_page3_description")}", Image = "/Translator.WPF;component/Resources/Intro/Intro3.png" });
            Slides.Add(new Slide { Header = $"{Application.Current.TryFindResource("_loc_intro_page4_title")}", Details = $"{Application.Current.TryFindResource("_loc_intro_page4_description")}", Image = "/Translator.WPF;component/Resources/Intro/Intro4.png" });
            Slides.Add(new Slide { Header = $"{Application.Current.TryFindResource("_loc_intro_page5_title")}", Details = $"{Application.Current.TryFindResource("_loc_intro_page5_description")}", Image = "/Translator.WPF;component/Resources/Intro/Intro5.png" });
        }

        private void RadioButton_Checked(object sender, RoutedEventArgs e)
        {
            UIElement uiElement = sender as UIElement;
            if (uiElement != null)
            {
                // The grid column doubles as the slide index, so the button columns must run from
                // 0 to 4 in slide order.
                flipView.SelectedIndex = Grid.GetColumn(uiElement);
            }
        }

        private void flipView_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The cast requires rbGrid to hold only RadioButtons; if none is in the selected
            // column, both indices keep their old values.
            foreach (RadioButton child in rbGrid.Children)
            {
                int index = Grid.GetColumn(child);
                if (flipView.SelectedIndex == index)
                {
                    child.IsChecked = true;

                    _prevIndex = _curIndex;
                    _curIndex = index;
                    break;
                }
            }
            if (_prevIndex == _curIndex)
            {
                _analyticsService?.RecordEvent(ScreenName, "Screen 1");
            }
            else
            {
                // Moving from index 1 to 2 logs "Screen 2 - Click Next" and then "Screen 3"; a
                // jump made with a radio button is also logged as Next or Previous.
                _analyticsService?.RecordEvent(ScreenName, _curIndex > _prevIndex ? $"Screen {_prevIndex + 1} - Click Next" : $"Screen {_prevIndex + 1} - Click Previous");
                _analyticsService?.RecordEvent(ScreenName, $"Screen {_curIndex + 1}");
            }
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Right)
            {
                // Right on the last slide (index 4 of 5) closes the window instead of advancing.
                if (flipView.SelectedIndex + 1 < Slides.Count)
                    flipView.SelectedIndex += 1;
                else
                    Close();
            }
            else if (e.Key == Key.Left)
            {
                if (flipView.SelectedIndex > 0)
                    flipView.SelectedIndex -= 1;
            }
            // Marks every key as handled, including keys this method ignores.
            e.Handled = true;
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            _analyticsService?.RecordEvent(ScreenName, $"Screen {_curIndex + 1} - Click Close");
            Close();
        }

        private void topBorder_MouseDown(object sender, MouseButtonEventArgs e)
        {
            _mouseDown = e.LeftButton == MouseButtonState.Pressed;
        }

        private void topBorder_MouseMove(object sender, MouseEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed && _mouseDown)
                DragMove();
            _mouseDown = false;
        }

        private void Hyperlink_Skip(object sender, RoutedEventArgs e)
        {
            _analyticsService?.RecordEvent(ScreenName, $"Screen {_curIndex + 1} - Click Skip");
            // Setting DialogResult closes a window opened with ShowDialog and reports false,
            // unlike btnClose_Click, which closes without setting it.
            DialogResult = false;
        }
    }
}
