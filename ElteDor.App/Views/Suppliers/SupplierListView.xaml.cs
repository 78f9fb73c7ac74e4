/*
 * Supplier list screen. Its buttons open SupplierEditWindow or a confirmation box, then call the
 * SupplierListViewModel held in DataContext to create, update or delete a supplier. Each change is
 * followed by Refresh so the list reloads.
 */
using System.Windows;
using System.Windows.Controls;
using ElteDor.App.Common;
using ElteDor.App.ViewModels;
using ElteDor.Core.Domain;

namespace ElteDor.App.Views.Suppliers
{
    public partial class SupplierListView : UserControl
    {
        public SupplierListView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Null when DataContext is not a SupplierListViewModel; the handlers assume it is set.
        /// </summary>
        private SupplierListViewModel ViewModel => DataContext as SupplierListViewModel;

        private void Add_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new SupplierEditWindow { Owner = Window.GetWindow(this) };
            if (dialog.ShowDialog() == true)
            {
                ViewModel.Create(dialog.Result);
                ViewModel.Refresh();
            }
        }

        private void Edit_Click(object sender, RoutedEventArgs e)
        {
            // Row buttons carry the row's Supplier as their DataContext; any other sender is
            // ignored.
            var supplier = (sender as Button)?.DataContext as Supplier;
            if (supplier == null) return;

            var dialog = new SupplierEditWindow(supplier) { Owner = Window.GetWindow(this) };
            if (dialog.ShowDialog() == true)
            {
                ViewModel.Update(dialog.Result);
                ViewModel.Refresh();
            }
        }

        private void Delete_Click(object sender, RoutedEventArgs e)
        {
            var supplier = (sender as Button)?.DataContext as Supplier;
            if (supplier == null) return;

            // The linked-product count only changes the confirmation wording, for example "đang
            // gắn với 3 sản phẩm"; a Yes deletes in either case.
            int related = ViewModel.CountRelatedProducts(supplier.Id);
            var message = related > 0
                ? $"Nhà cung cấp \"{supplier.Name}\" đang gắn với {related} sản phẩm trong kho. Bạn có chắc chắn muốn xóa?"
                : $"Xóa nhà cung cấp \"{supplier.Name}\"?";

            var result = MessageBox.Show(message, "Xác nhận xóa",
                MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (result != MessageBoxResult.Yes) return;

            ViewModel.Delete(supplier.Id);
            ViewModel.Refresh();
        }
    }
}
