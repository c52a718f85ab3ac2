/*
 * User control with a text label and two buttons whose content is supplied through the LeftContent
 * and RightContent properties. Clicks on the inner buttons are re-raised as LeftClick and
 * RightClick. All three values are dependency properties, so they can be set by binding or style,
 * and the two content properties default to null.
 */
namespace Evnelor.Translator.WPF
{
    using System;
    using System.Windows;
    using System.Windows.Controls;

    /// <summary>
    /// Control with two buttons
    /// </summary>
    public partial class TwoButtonControlNew
    {
        public static readonly DependencyProperty TextProperty = DependencyProperty.Register("Text", typeof(string), typeof(TwoButtonControlNew));
        /// <summary>
        /// Registered as attached, but read and written through the instance wrappers below like an
        /// ordinary dependency property.
        /// </summary>
        public static readonly DependencyProperty LeftContentProperty = DependencyProperty.RegisterAttached(
            "LeftContent",
            typeof(Object),
            typeof(TwoButtonControlNew),
            new UIPropertyMetadata(null));
        public static readonly DependencyProperty RightContentProperty = DependencyProperty.RegisterAttached(
            "RightContent",
            typeof(Object),
            typeof(TwoButtonControlNew),
            new UIPropertyMetadata(null));

        public TwoButtonControlNew() 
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

        public event RoutedEventHandler LeftClick;
        public event RoutedEventHandler RightClick;

        /// <summary>
        /// The event is raised with the inner button as sender, not this control, and does nothing
        /// when no handler is subscribed.
        /// </summary>
        private void leftButton_Click(object sender, RoutedEventArgs e)
        {
            LeftClick?.Invoke(sender, e);
        }

        private void rightButton_Click(object sender, RoutedEventArgs e)
        {
            RightClick?.Invoke(sender, e);
        }       
    }
}
