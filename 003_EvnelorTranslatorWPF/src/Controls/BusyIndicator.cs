using System.Windows;
using System.Windows.Input;
using Evnelor.Translator.WPF.Controls;


namespace Evnelor.Translator.WPF.Controls
{
    /// <summary>
    /// Busy overlay with optional text, an optional cancel button and a ring size.
    /// </summary>
    public class BusyIndicator : System.Windows.Controls.ContentControl
    {
        /// <summary>
        /// Defaults to true, so the overlay shows until IsBusy is set to false.
        /// </summary>
        public static readonly DependencyProperty IsBusyProperty = DependencyProperty.Register(
                    "IsBusy",
                    typeof(bool),
                    typeof(BusyIndicator),
                    new PropertyMetadata(true));

        public static readonly DependencyProperty BusyTextProperty = DependencyProperty.Register(
            "BusyText",
            typeof(string),
            typeof(BusyIndicator),
            new PropertyMetadata(OnBusyTextChanged));

        /// <summary>
        /// Set independently of CancelCommand; it is never derived from the command's CanExecute.
        /// </summary>
        public static readonly DependencyProperty CanCancelProperty = DependencyProperty.Register(
            "CanCancel",
            typeof(bool),
            typeof(BusyIndicator));

        public static readonly DependencyProperty CancelCommandProperty = DependencyProperty.Register(
            "CancelCommand",
            typeof(ICommand),
            typeof(BusyIndicator));

        public static readonly DependencyProperty CancelButtonTextProperty = DependencyProperty.Register(
            "CancelButtonText",
            typeof(string),
            typeof(BusyIndicator));

        /// <summary>
        /// Uses the same size enum as BusyStatusControl and defaults to Medium.
        /// </summary>
        public static readonly DependencyProperty RingSizeProperty = DependencyProperty.Register(
            "RingSize",
            typeof(BusyStatusSize),
            typeof(BusyIndicator),
            new UIPropertyMetadata(BusyStatusSize.Medium));
        /// <summary>
        /// Identifies the HasText dependency property.
        /// </summary>
        public static readonly DependencyProperty HasTextProperty = DependencyProperty.Register(
            "HasText", typeof(bool), typeof(BusyIndicator));

        /// <summary>
        /// HasText is true for any string, including an empty one, and false only for null. It
        /// updates only on a change, so it stays false until BusyText is first set.
        /// </summary>
        private static void OnBusyTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var indicator = d as BusyIndicator;
            if (indicator != null)
            {
                indicator.HasText = e.NewValue is string;
            }
        }

        public bool IsBusy
        {
            get { return (bool)GetValue(IsBusyProperty); }
            set { SetValue(IsBusyProperty, value); }
        }

        public string BusyText
        {
            get { return (string)GetValue(BusyTextProperty); }
            set { SetValue(BusyTextProperty, value); }
        }

        public bool CanCancel
        {
            get { return (bool)GetValue(CanCancelProperty); }
            set { SetValue(CanCancelProperty, value); }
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

        public BusyStatusSize RingSize
        {
            get { return (BusyStatusSize)GetValue(RingSizeProperty); }
            set { SetValue(RingSizeProperty, value); }
        }
        /// <summary>
        /// Gets or sets a value indicating whether the indicator has text set.
        /// </summary>
        public bool HasText
        {
            get { return (bool)GetValue(HasTextProperty); }
            set { SetValue(HasTextProperty, value); }
        }
    }
}
