/*
 * Provides a content control that shows its content and, while IsBusy is true, lays a white panel
 * over it holding a ring, a busy text and a cancel button. The visual tree is built in code. The
 * constructor makes element factories bound back to the indicator through FromIndicator and passes
 * them to CreateTemplate, which FileBusyIndicator also uses with its own elements. All state lives
 * in dependency properties, so the overlay follows bindings on IsBusy, BusyText, CanCancel and the
 * rest with no further code. A change of BusyText also updates HasText.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using Evnelor.Translator.WPF.Controls;


namespace Evnelor.Translator.WPF.Controls
{
    public class BusyIndicator : System.Windows.Controls.ContentControl
    {
        /// <summary>
        /// Defaults to true, so the overlay covers the content until IsBusy is set false.
        /// </summary>
        public static readonly DependencyProperty IsBusyProperty = DependencyProperty.Register(
                    "IsBusy",
                    typeof(bool),
                    typeof(BusyIndicator),
                    new PropertyMetadata(true));

        /// <summary>
        /// Its change callback keeps HasText in step with this value.
        /// </summary>
        public static readonly DependencyProperty BusyTextProperty = DependencyProperty.Register(
            "BusyText",
            typeof(string),
            typeof(BusyIndicator),
            new PropertyMetadata(OnBusyTextChanged));

        /// <summary>
        /// No default is given, so it starts false and the cancel button stays collapsed until it
        /// is set.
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
        /// Bound to the ring's BusyStatusSize in the template, and Medium by default.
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
        /// Any non-null string, even an empty one, sets HasText true, and null sets it false.
        /// </summary>
        private static void OnBusyTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var indicator = d as BusyIndicator;
            if (indicator != null)
            {
                indicator.HasText = e.NewValue is string;
            }
        }

        /// <summary>
        /// The plainest template: the content and, while busy, a panel over it with the ring, the
        /// busy text and, when CanCancel is set, the cancel button.
        /// </summary>
        public BusyIndicator()
        {
            // Each binding names an indicator property through nameof, so renaming a property
            // keeps the template bound. A mistyped path would only fail silently at run time.
            var ring = new FrameworkElementFactory(typeof(BusyStatusControl));
            ring.SetBinding(BusyStatusControl.BusyStatusSizeProperty, FromIndicator(nameof(RingSize)));
            var text = new FrameworkElementFactory(typeof(TextBlock));
            text.SetBinding(TextBlock.TextProperty, FromIndicator(nameof(BusyText)));
            var cancel = new FrameworkElementFactory(typeof(Button));
            cancel.SetBinding(ContentProperty, FromIndicator(nameof(CancelButtonText)));
            cancel.SetBinding(ButtonBase.CommandProperty, FromIndicator(nameof(CancelCommand)));
            // BooleanToVisibilityConverter maps false to Collapsed, so the button takes no space
            // unless CanCancel is true.
            cancel.SetBinding(VisibilityProperty, FromIndicator(nameof(CanCancel), new BooleanToVisibilityConverter()));
            // Because it is assigned as a local value, this template outranks any Template set by
            // a style; only a direct assignment replaces it.
            Template = CreateTemplate(typeof(BusyIndicator), ring, text, cancel);
        }

        /// <summary>
        /// Binds an element of the template to the indicator's property of that name.
        /// </summary>
        internal static Binding FromIndicator(string path, IValueConverter converter = null)
        {
            // TemplatedParent resolves only inside an applied template, so these bindings work on
            // elements of the ControlTemplate and not on other controls.
            return new Binding(path) { RelativeSource = RelativeSource.TemplatedParent, Converter = converter };
        }

        /// <summary>
        /// The template of both busy overlays: the content and, over it while IsBusy, a panel
        /// that covers it and stacks the given elements in its middle.
        /// </summary>
        internal static ControlTemplate CreateTemplate(Type indicatorType, params FrameworkElementFactory[] children)
        {
            // Children are stacked top to bottom in the order given and centred both ways within
            // the cover.
            var panel = new FrameworkElementFactory(typeof(StackPanel));
            panel.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Center);
            panel.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
            foreach (var child in children)
                panel.AppendChild(child);
            // The white background hides the content and makes the cover hit-testable, so clicks
            // while busy land on it and not on the content below.
            var cover = new FrameworkElementFactory(typeof(Border));
            cover.SetValue(Border.BackgroundProperty, Brushes.White);
            cover.SetBinding(VisibilityProperty, FromIndicator(nameof(IsBusy), new BooleanToVisibilityConverter()));
            cover.AppendChild(panel);
            // Grid children share one cell and later children draw on top, so the cover must be
            // appended after the ContentPresenter.
            var root = new FrameworkElementFactory(typeof(Grid));
            // A ContentPresenter in a template for a ContentControl picks up Content on its own,
            // so it needs no binding.
            root.AppendChild(new FrameworkElementFactory(typeof(ContentPresenter)));
            root.AppendChild(cover);
            return new ControlTemplate(indicatorType) { VisualTree = root };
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
