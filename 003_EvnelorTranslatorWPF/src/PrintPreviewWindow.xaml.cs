using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;

namespace Evnelor.Translator.WPF
{
    /// <summary>
    /// Interaction logic for PrintPreviewWindow.xaml
    /// </summary>
    public partial class PrintPreviewWindow : Window
    {
        /// <summary>
        /// A null source leaves the window empty. Errors while attaching the document are shown as
        /// text instead of propagating.
        /// </summary>
        public PrintPreviewWindow(FixedDocumentSequence source)
        {
            InitializeComponent();

            if (source != null)
            {
                try
                {
                    var dv = new DocumentViewer();
                    dv.Document = source;
                    mainGrid.Children.Add(dv);
                    // Once the viewer has printed, closing the window gives DialogResult true, so
                    // the caller can tell a print from a cancel.
                    dv.AddHandler(CommandManager.ExecutedEvent, new ExecutedRoutedEventHandler((s, e) =>
                    {
                        if (e.Command == ApplicationCommands.Print)
                            Closing += (o, a) => DialogResult = true;
                    }), true);
                }
                catch (System.Exception e)
                {
                    MessageBox.Show(e.ToString());
                }

            }
        }
    }
}
