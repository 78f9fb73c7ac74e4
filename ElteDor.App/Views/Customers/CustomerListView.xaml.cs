/*
 * Customer list screen that opens the edit dialog for adding and editing, asks before deleting,
 * and exports or imports Excel files through the view model's ExcelService. Each change goes
 * through the view model and is followed by Refresh so the list matches the stored data. Row
 * buttons find their customer through their own DataContext, which is expected to be a row view
 * model.
 */
using System.IO;
using System.Windows;
using Microsoft.Win32;
using ElteDor.App.ViewModels;
using ElteDor.Core.Services;

namespace ElteDor.App.Views.Customers
{
    public partial class CustomerListView : System.Windows.Controls.UserControl
    {
        public CustomerListView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Null if the DataContext is not a CustomerListViewModel.
        /// </summary>
        private CustomerListViewModel ViewModel => DataContext as CustomerListViewModel;

        private void Add_Click(object sender, RoutedEventArgs e)
        {
            var window = new CustomerEditWindow { Owner = Window.GetWindow(this) };
            // Only a confirmed dialog reaches Create; Refresh runs only if Create does not throw.
            if (window.ShowDialog() == true)
            {
                try
                {
                    ViewModel.Create(window.Result);
                    ViewModel.Refresh();
                }
                catch (DuplicateCustomerException ex)
                {
                    // The exception message is shown as a warning, and Refresh is skipped because
                    // the throw happens before it.
                    MessageBox.Show(ex.Message, "Trùng số điện thoại",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
        }

        private void Edit_Click(object sender, RoutedEventArgs e)
        {
            // The clicked element's DataContext is the row; any other context yields null, and the
            // click is ignored.
            var customer = (((FrameworkElement)sender).DataContext as CustomerListRowViewModel)?.Customer;
            if (customer == null)
            {
                return;
            }
            // Result keeps this customer's Id, Code and CreatedAt, so Update targets the same
            // record.
            var window = new CustomerEditWindow(customer) { Owner = Window.GetWindow(this) };
            if (window.ShowDialog() == true)
            {
                try
                {
                    ViewModel.Update(window.Result);
                    ViewModel.Refresh();
                }
                catch (DuplicateCustomerException ex)
                {
                    MessageBox.Show(ex.Message, "Trùng số điện thoại",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
        }

        private void Delete_Click(object sender, RoutedEventArgs e)
        {
            var customer = (((FrameworkElement)sender).DataContext as CustomerListRowViewModel)?.Customer;
            if (customer == null)
            {
                return;
            }
            // Deletion runs only on an explicit Yes; No or closing the box leaves the data
            // untouched.
            if (MessageBox.Show($"Xóa khách hàng \"{customer.Name}\"?", "Xác nhận xóa",
                    MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
            {
                ViewModel.Delete(customer.Id);
                ViewModel.Refresh();
            }
        }

        private void Export_Click(object sender, RoutedEventArgs e)
        {
            // The default file name ends with the current date in yyyyMMdd form.
            var dialog = new SaveFileDialog
            {
                Filter = "Excel (*.xlsx)|*.xlsx",
                FileName = $"khach-hang-{System.DateTime.Now:yyyyMMdd}.xlsx"
            };
            if (dialog.ShowDialog() == true)
            {
                // Export takes the current role and returns the file content as bytes, which
                // overwrite any existing file at the chosen path.
                var bytes = ViewModel.ExcelService.Export(ViewModel.CurrentRole);
                File.WriteAllBytes(dialog.FileName, bytes);
                MessageBox.Show("Đã xuất file Excel thành công.", "Xuất Excel",
                    MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        private void Import_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog { Filter = "Excel (*.xlsx)|*.xlsx" };
            if (dialog.ShowDialog() != true)
            {
                return;
            }
            // The stream stays open for the import and the summary, and is disposed when the block
            // exits.
            using (var stream = File.OpenRead(dialog.FileName))
            {
                var result = ViewModel.ExcelService.Import(ViewModel.CurrentRole, stream);
                // Refresh runs before the summary is built, so the list already shows imported
                // rows when the message appears.
                ViewModel.Refresh();
                var sb = new System.Text.StringBuilder();
                sb.AppendLine($"Đã tạo mới: {result.CreatedCount}");
                sb.AppendLine($"Đã sửa: {result.UpdatedCount}");
                // Skipped rows are listed only when there are any; for example, two bad rows add a
                // count line followed by two lines that each start with a dash.
                if (result.SkippedRows.Count > 0)
                {
                    sb.AppendLine($"Bỏ qua {result.SkippedRows.Count} dòng lỗi:");
                    foreach (var row in result.SkippedRows)
                    {
                        sb.AppendLine($"- {row}");
                    }
                }
                MessageBox.Show(sb.ToString(), "Kết quả nhập Excel",
                    MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }
    }
}
