/*
 * Provides a content control that, while IsBusy is true, covers its content with a white panel
 * showing a busy text, a progress bar, a percentage and a cancel button. It builds this panel with
 * BusyIndicator's template helpers. Callers drive progress through the nullable Progress property,
 * and its change callback derives Value, IsIndeterminate and ProgressText, which the template
 * binds to. A null progress gives a moving indeterminate bar with no percentage. A number gives a
 * filled bar and its percentage text.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace Evnelor.Translator.WPF.Controls
{
    public class FileBusyIndicator : System.Windows.Controls.ContentControl
    {
        /// <summary>
        /// Defaults to true, so the overlay shows until it is cleared.
        /// </summary>
        public static readonly DependencyProperty IsBusyProperty = DependencyProperty.Register("IsBusy", typeof(bool), typeof(FileBusyIndicator), new PropertyMetadata(true));
        /// <summary>
        /// True by default, so the bar is indeterminate before any Progress arrives.
        /// </summary>
        public static readonly DependencyProperty IsIndeterminateProperty = DependencyProperty.Register("IsIndeterminate", typeof(bool), typeof(FileBusyIndicator), new PropertyMetadata(true));
        public static readonly DependencyProperty BusyTextProperty = DependencyProperty.Register("BusyText", typeof(string), typeof(FileBusyIndicator));
        public static readonly DependencyProperty ProgressTextProperty = DependencyProperty.Register("ProgressText", typeof(string), typeof(FileBusyIndicator));
        /// <summary>
        /// Its default is null, so assigning null before any number raises no change and leaves the
        /// derived values at their defaults.
        /// </summary>
        public static readonly DependencyProperty ProgressProperty = DependencyProperty.Register("Progress", typeof(int?), typeof(FileBusyIndicator), new PropertyMetadata(OnProgressChanged));
        /// <summary>
        /// Derived from Progress; a value set here directly is overwritten on the next Progress
        /// change.
        /// </summary>
        public static readonly DependencyProperty ValueProperty = DependencyProperty.Register("Value", typeof(int), typeof(FileBusyIndicator));

        public static readonly DependencyProperty CancelCommandProperty = DependencyProperty.Register("CancelCommand", typeof(ICommand), typeof(FileBusyIndicator));
        public static readonly DependencyProperty CancelButtonTextProperty = DependencyProperty.Register("CancelButtonText", typeof(string), typeof(FileBusyIndicator));

        static void OnProgressChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var indicator = d as FileBusyIndicator;
            if (indicator != null)
            {
                // For example, Progress = 42 gives Value 42, a determinate bar and ProgressText
                // "42%". Progress = null resets Value to 0, makes the bar indeterminate and clears
                // the text.
                var val = e.NewValue;
                if (val is int)
                {
                    var value = (int)val;
                    indicator.Value = value;
                    indicator.IsIndeterminate = false;
                    indicator.ProgressText = string.Format("{0}%", value);
                }
                else
                {
                    indicator.Value = 0;
                    indicator.IsIndeterminate = true;
                    indicator.ProgressText = null;
                }
            }
        }

        /// <summary>
        /// The plainest template: the content and, while busy, a panel over it with the busy text,
        /// the progress bar, the percentage and the cancel button.
        /// </summary>
        public FileBusyIndicator()
        {
            var text = new FrameworkElementFactory(typeof(TextBlock));
            text.SetBinding(TextBlock.TextProperty, BusyIndicator.FromIndicator(nameof(BusyText)));
            var bar = new FrameworkElementFactory(typeof(ProgressBar));
            // With the ProgressBar's default range of 0 to 100, Value reads directly as a percent.
            bar.SetValue(WidthProperty, 200d);
            bar.SetValue(HeightProperty, 16d);
            bar.SetBinding(RangeBase.ValueProperty, BusyIndicator.FromIndicator(nameof(Value)));
            bar.SetBinding(ProgressBar.IsIndeterminateProperty, BusyIndicator.FromIndicator(nameof(IsIndeterminate)));
            var progressText = new FrameworkElementFactory(typeof(TextBlock));
            progressText.SetBinding(TextBlock.TextProperty, BusyIndicator.FromIndicator(nameof(ProgressText)));
            // Unlike BusyIndicator's button, this one has no visibility binding, so it shows
            // whenever the overlay does.
            var cancel = new FrameworkElementFactory(typeof(Button));
            cancel.SetBinding(ContentProperty, BusyIndicator.FromIndicator(nameof(CancelButtonText)));
            cancel.SetBinding(ButtonBase.CommandProperty, BusyIndicator.FromIndicator(nameof(CancelCommand)));
            // The order of the arguments is the stacking order, top to bottom.
            Template = BusyIndicator.CreateTemplate(typeof(FileBusyIndicator), text, bar, progressText, cancel);
        }

        public bool IsBusy
        {
            get { return (bool)GetValue(IsBusyProperty); }
            set { SetValue(IsBusyProperty, value); }
        }

        public bool IsIndeterminate
        {
            get { return (bool)GetValue(IsIndeterminateProperty); }
            set { SetValue(IsIndeterminateProperty, value); }
        }

        public string BusyText
        {
            get { return (string)GetValue(BusyTextProperty); }
            set { SetValue(BusyTextProperty, value); }
        }

        public string ProgressText
        {
            get { return (string)GetValue(ProgressTextProperty); }
            set { SetValue(ProgressTextProperty, value); }
        }

        public int? Progress
        {
            get { return (int?)GetValue(ProgressProperty); }
            set { SetValue(ProgressProperty, value); }
        }

        public int Value
        {
            get { return (int)GetValue(ValueProperty); }
            set { SetValue(ValueProperty, value); }
        }

        public ICommand CancelCommand
        {
            get { return (ICommand)GetValue(CancelCommandProperty); }
            set { SetValue(CancelCommandProperty, value); }
        }

        public string CancelButtonText
        {
            get { return (string)GetValue(CancelButtonTextProperty); }
            set { SetValue(CancelButtonTextProperty, value); }
        }
    }
}
