/*
 * Code-behind for the reports screen. Deleting by range requires two Yes/No confirmations before
 * the view model's DeleteByRangeCommand runs. The export button only shows an information message.
 */
using System.Windows;
using System.Windows.Controls;
using ElteDor.App.ViewModels;

namespace ElteDor.App.Views.Reports;

public partial class ReportsView : UserControl
{
    public ReportsView()
    {
        InitializeComponent();
    }

    private ReportsViewModel? ViewModel => DataContext as ReportsViewModel;

    private void DeleteByRange_Click(object sender, RoutedEventArgs e)
    {
        // Either No answer ends the handler, so the command runs only after two Yes answers.
        if (MessageBox.Show("Xóa toàn bộ đơn bán hàng THEO khoảng thời gian đang lọc? Hành động này KHÔNG THỂ hoàn tác.",
                "Xác nhận lần 1", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
        {
            return;
        }
        if (MessageBox.Show("Bạn có CHẮC CHẮN muốn xóa? Các đơn hàng, báo cáo, hoa hồng liên quan trong khoảng thời gian này sẽ mất vĩnh viễn.",
                "Xác nhận lần 2", MessageBoxButton.YesNo, MessageBoxImage.Stop) != MessageBoxResult.Yes)
        {
            return;
        }
        // The command is executed with a null parameter and receives no range from here; the
        // dialog text refers to the currently filtered period.
        ViewModel!.DeleteByRangeCommand.Execute(null);
    }

    private void Export_Click(object sender, RoutedEventArgs e)
    {
        MessageBox.Show("Chức năng xuất báo cáo sẽ được bổ sung ở phiên bản sau.", "Xuất báo cáo",
            MessageBoxButton.OK, MessageBoxImage.Information);
    }
}
