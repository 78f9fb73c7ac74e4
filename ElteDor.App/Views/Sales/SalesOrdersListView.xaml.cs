/*
 * List view of sales orders whose row buttons reprint an invoice, open a sale for editing, or
 * cancel a sale. Each handler takes the sale from the clicked row and does nothing when the row
 * has no sale. Editing and cancelling refresh the list afterwards.
 */
using System.Windows;
using System.Windows.Controls;
using ElteDor.App.ViewModels;
using ElteDor.Core.Domain;
using ElteDor.Core.Services;

namespace ElteDor.App.Views.Sales
{
    public partial class SalesOrdersListView : UserControl
    {
        public SalesOrdersListView()
        {
            InitializeComponent();
        }

        private SalesOrderListViewModel? ViewModel => DataContext as SalesOrderListViewModel;

        private void Reprint_Click(object sender, RoutedEventArgs e)
        {
            if (((FrameworkElement)sender).DataContext is not SaleListRowViewModel { Sale: { } sale }) return;

            var lines = ElteDor.App.Common.AppServices.InvoiceService.BuildInvoiceLines(sale.Id);
            // The preview title appends the sale's code.
            var preview = new Printing.InvoicePreviewWindow(Printing.InvoiceFlowDocumentBuilder.Build(lines), "Hóa đơn " + sale.SaleCode)
            {
                Owner = Window.GetWindow(this)
            };
            preview.ShowDialog();
        }

        private void Edit_Click(object sender, RoutedEventArgs e)
        {
            if (((FrameworkElement)sender).DataContext is not SaleListRowViewModel { Sale: { } sale }) return;

            // The edit view model is built from the sale's items, its customer, the full seller
            // list for the dropdown and the list view model's Role. The customer is looked up only
            // when the sale has a customer id and is otherwise null.
            var items = ElteDor.App.Common.AppServices.SalesService.GetItems(sale.Id);
            Customer? customer = sale.CustomerId is { } cid ? ElteDor.App.Common.AppServices.CustomerRepository.GetById(cid) : null;
            var sellers = ElteDor.App.Common.AppServices.SellerService.ListAllForDropdown();

            var vm = new SaleEditViewModel(
                ElteDor.App.Common.AppServices.ProductService,
                ElteDor.App.Common.AppServices.SalesService,
                ElteDor.App.Common.AppServices.CustomerService,
                sellers,
                sale,
                items,
                customer,
                ViewModel!.Role);

            var dialog = new SaleEditWindow(vm) { Owner = Window.GetWindow(this) };
            // The list refreshes only on a true result, which SaleEditWindow returns when its view
            // model saved.
            if (dialog.ShowDialog() == true)
            {
                ViewModel.Refresh();
            }
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            if (((FrameworkElement)sender).DataContext is not SaleListRowViewModel { Sale: { } sale }) return;

            var message = $"Hủy đơn {sale.SaleCode}? Toàn bộ sản phẩm trong đơn sẽ được hoàn lại kho.";
            if (MessageBox.Show(message, "Xác nhận hủy đơn", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
            {
                try
                {
                    // If the sale was already cancelled, the exception skips Refresh and its
                    // message is shown instead.
                    ViewModel!.Cancel(sale.Id);
                    ViewModel.Refresh();
                }
                catch (SaleAlreadyCancelledException ex)
                {
                    MessageBox.Show(ex.Message, "Không thể hủy", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
        }
    }
}
