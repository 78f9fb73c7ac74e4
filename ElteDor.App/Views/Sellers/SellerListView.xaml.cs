/*
 * Seller list view whose buttons open the seller dialog to add or edit, or delete a seller after
 * confirmation. Each change goes through the view model and is followed by a list refresh.
 */
using System.Windows;
using System.Windows.Controls;
using ElteDor.App.ViewModels;

namespace ElteDor.App.Views.Sellers
{
    public partial class SellerListView : UserControl
    {
        public SellerListView()
        {
            InitializeComponent();
        }

        private SellerListViewModel? ViewModel => DataContext as SellerListViewModel;

        private void Add_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new SellerEditWindow { Owner = Window.GetWindow(this) };
            if (dialog.ShowDialog() == true)
            {
                ViewModel!.Create(dialog.Result!);
                ViewModel.Refresh();
            }
        }

        private void Edit_Click(object sender, RoutedEventArgs e)
        {
            // Rows are bound directly to Seller objects, so the clicked button's DataContext is
            // the seller itself.
            if (((FrameworkElement)sender).DataContext is not ElteDor.Core.Domain.Seller seller) return;

            var dialog = new SellerEditWindow(seller) { Owner = Window.GetWindow(this) };
            if (dialog.ShowDialog() == true)
            {
                ViewModel!.Update(dialog.Result!);
                ViewModel.Refresh();
            }
        }

        private void Delete_Click(object sender, RoutedEventArgs e)
        {
            if (((FrameworkElement)sender).DataContext is not ElteDor.Core.Domain.Seller seller) return;

            // The count of related sales picks the confirmation text. Above zero, the message
            // names how many sales the seller has and states that the old orders stay; at zero, it
            // asks a plain delete question.
            int relatedCount = ViewModel!.CountRelatedSales(seller.Id);
            var message = relatedCount > 0
                ? $"Người bán \"{seller.Name}\" đã có {relatedCount} đơn bán hàng liên quan. " +
                  "Xóa vẫn giữ nguyên lịch sử đơn hàng cũ (không xóa đơn). Bạn có chắc chắn muốn xóa?"
                : $"Xóa người bán \"{seller.Name}\"?";

            if (MessageBox.Show(message, "Xác nhận xóa", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
            {
                ViewModel.Delete(seller.Id);
                ViewModel.Refresh();
            }
        }
    }
}
