/*
 * Alignment toolbar control that mirrors the text alignment of a given text range in its four
 * radio buttons and exposes a bindable command target.
 */
namespace Evnelor.Translator.WPF
{
    using System;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Documents;

    public partial class TextAlignControlNew
    {
        public static readonly DependencyProperty CommandTargetProperty = DependencyProperty.Register("CommandTarget", typeof(IInputElement), typeof(TextAlignControlNew));

        public TextAlignControlNew() 
        {
            InitializeComponent();
        }

        public IInputElement CommandTarget
        {
            get { return (IInputElement)GetValue(CommandTargetProperty); }
            set { SetValue(CommandTargetProperty, value); }
        }

        public void UpdateState(TextRange textRange)
        {
            // When the range mixes alignments this returns DependencyProperty.UnsetValue, which
            // matches none of the cases, so all four buttons are cleared.
            var value = textRange.GetPropertyValue(FlowDocument.TextAlignmentProperty);

            rbLeft.IsChecked = value.Equals(TextAlignment.Left);
            rbCenter.IsChecked = value.Equals(TextAlignment.Center);
            rbRight.IsChecked = value.Equals(TextAlignment.Right);
            rbJustify.IsChecked = value.Equals(TextAlignment.Justify);
        }
    }
}
