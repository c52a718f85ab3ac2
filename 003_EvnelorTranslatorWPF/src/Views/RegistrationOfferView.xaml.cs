/*
 * Creates its view model with a back-reference to itself before InitializeComponent, so bindings
 * find the DataContext once the XAML loads.
 */
namespace Evnelor.Translator.WPF.Views
{
    public partial class RegistrationOfferView : WindowBase
    {
        public RegistrationOfferView()
        {
            var viewModel = new RegistrationOfferViewModel { View = this };
            DataContext = viewModel;
            CanScale = true;
            InitializeComponent();
        }
    }
}
