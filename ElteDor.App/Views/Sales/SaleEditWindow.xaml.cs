/*
 * Hosts the sale editing view model in a dialog. The view model closes the dialog with success
 * through its RequestClose callback, and the Close button reports whether a save happened.
 */
using System.Windows;
using ElteDor.App.ViewModels;

namespace ElteDor.App.Views.Sales
{
    public partial class SaleEditWindow : Window
    {
        public SaleEditWindow(SaleEditViewModel viewModel)
        {
            InitializeComponent();
            DataContext = viewModel;
            viewModel.RequestClose = () =>
            {
                DialogResult = true;
            };
        }

        private SaleEditViewModel? ViewModel => DataContext as SaleEditViewModel;

        private void AddNewCustomer_Click(object sender, RoutedEventArgs e)
        {
            // Owned by this dialog, so the customer dialog stays above it.
            var dialog = new ElteDor.App.Views.Customers.CustomerEditWindow { Owner = this };
            if (dialog.ShowDialog() == true)
            {
                try
                {
                    var created = ElteDor.App.Common.AppServices.CustomerService.Create(dialog.Result!);
                    ViewModel!.RegisterNewCustomer(created);
                }
                catch (ElteDor.Core.Services.DuplicateCustomerException ex)
                {
                    MessageBox.Show(ex.Message, "Trùng số điện thoại", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
        }

        /// <summary>
        /// Closing through the button returns the view model's Saved flag, so the caller still
        /// refreshes if a save happened before the user closed.
        /// </summary>
        private void Close_Click(object sender, RoutedEventArgs e) => DialogResult = ViewModel!.Saved;
    }
}
