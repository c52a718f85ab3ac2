/*
 * Creates its view model with a back-reference to itself before InitializeComponent, so the
 * DataContext exists when the XAML bindings load.
 */
namespace Evnelor.Translator.WPF.Views
{
    public partial class BusinessOfferView : WindowBase
    {
        public BusinessOfferView()
        {
            var viewModel = new BusinessOfferViewModel { View = this };
            DataContext = viewModel;
            CanScale = true;
            InitializeComponent();
        }
    }
}
