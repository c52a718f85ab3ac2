using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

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
                }
                catch (System.Exception e)
                {
                    MessageBox.Show(e.ToString());
                }

            }
        }
    }
}
