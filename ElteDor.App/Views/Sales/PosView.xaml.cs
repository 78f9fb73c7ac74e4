/*
 * Code-behind for the point-of-sale screen. It listens for the view model's sale-completed event
 * to offer invoice printing, and it adjusts cart line quantities from row buttons. It also creates
 * customers through a dialog before handing them to the view model.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using ElteDor.App.ViewModels;

namespace ElteDor.App.Views.Sales
{
    public partial class PosView : UserControl
    {
        public PosView()
        {
            InitializeComponent();
            // Detaching from the old view model and attaching to the new one stops a replaced view
            // model from calling into this view and avoids a doubled handler.
            DataContextChanged += (_, e) =>
            {
                if (e.OldValue is PosViewModel oldVm)
                    oldVm.SaleCompleted -= OnSaleCompleted;
                if (e.NewValue is PosViewModel newVm)
                    newVm.SaleCompleted += OnSaleCompleted;
            };
        }

        private PosViewModel? ViewModel => DataContext as PosViewModel;

        private void OnSaleCompleted(object? sender, long saleId)
        {
            // When invoice printing is turned off in settings, a completed sale shows no prompt at
            // all.
            if (!ElteDor.App.Common.AppServices.SettingsService.IsInvoicePrintingEnabled())
                return;

            var result = MessageBox.Show(
                "In hóa đơn ngay bây giờ?",
                "Bán hàng thành công",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            if (result != MessageBoxResult.Yes) return;

            // The saleId from the event is used to build the invoice lines, which become a flow
            // document shown in a modal preview.
            var lines = ElteDor.App.Common.AppServices.InvoiceService.BuildInvoiceLines(saleId);
            var preview = new Printing.InvoicePreviewWindow(Printing.InvoiceFlowDocumentBuilder.Build(lines), "Hóa đơn bán hàng")
            {
                Owner = Window.GetWindow(this)
            };
            preview.ShowDialog();
        }

        private void QtyDec_Click(object sender, RoutedEventArgs e)
        {
            if (((FrameworkElement)sender).DataContext is CartLineViewModel line)
                line.Qty = System.Math.Max(1, line.Qty - 1);
        }

        private void QtyInc_Click(object sender, RoutedEventArgs e)
        {
            if (((FrameworkElement)sender).DataContext is CartLineViewModel line)
                line.Qty = line.Qty + 1;
        }

        private void AddNewCustomer_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new ElteDor.App.Views.Customers.CustomerEditWindow
            {
                Owner = Window.GetWindow(this)
            };
            if (dialog.ShowDialog() == true)
            {
                try
                {
                    // Only a duplicate-customer error is caught and shown as a warning. In that
                    // case the view model is not given a customer.
                    var created = ElteDor.App.Common.AppServices.CustomerService.Create(dialog.Result!);
                    ViewModel!.RegisterNewCustomer(created);
                }
                catch (ElteDor.Core.Services.DuplicateCustomerException ex)
                {
                    MessageBox.Show(ex.Message, "Trùng số điện thoại", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
        }
    }
}
