/*
 * User control with a text label and two radio buttons whose content comes from LeftContent and
 * RightContent. When either button becomes checked, the control re-raises it as LeftChecked or
 * RightChecked. The properties are dependency properties, so they can be bound, and the content
 * defaults to null.
 */
namespace Evnelor.Translator.WPF
{
    using System;
    using System.Windows;
    using System.Windows.Controls;

    /// <summary>
    /// Control with two states
    /// </summary>
    public partial class TwoStateControlNew
    {
        public static readonly DependencyProperty TextProperty = DependencyProperty.Register("Text", typeof(string), typeof(TwoStateControlNew));
        /// <summary>
        /// Registered as attached, but used only through the instance wrappers below.
        /// </summary>
        public static readonly DependencyProperty LeftContentProperty = DependencyProperty.RegisterAttached(
            "LeftContent",
            typeof(Object),
            typeof(TwoStateControlNew),
            new UIPropertyMetadata(null));
        public static readonly DependencyProperty RightContentProperty = DependencyProperty.RegisterAttached(
            "RightContent",
            typeof(Object),
            typeof(TwoStateControlNew),
            new UIPropertyMetadata(null));

        public TwoStateControlNew() 
        {
            InitializeComponent();
        }

        public string Text
        {
            get { return (string)GetValue(TextProperty); }
            set { SetValue(TextProperty, value); }
        }

        public Object LeftContent
        {
            get { return GetValue(LeftContentProperty); }
            set { SetValue(LeftContentProperty, value); }
        }

        public Object RightContent
        {
            get { return GetValue(RightContentProperty); }
            set { SetValue(RightContentProperty, value); }
        }

        public event RoutedEventHandler LeftChecked;
        public event RoutedEventHandler RightChecked;

        /// <summary>
        /// Checked fires only on the change to checked, so clicking a button that is already
        /// selected raises nothing. The inner radio button is passed on as sender.
        /// </summary>
        private void leftRadioButton_Checked(object sender, RoutedEventArgs e)
        {
            LeftChecked?.Invoke(sender, e);
        }

        private void rightRadioButton_Checked(object sender, RoutedEventArgs e)
        {
            RightChecked?.Invoke(sender, e);
        }
    }
}
