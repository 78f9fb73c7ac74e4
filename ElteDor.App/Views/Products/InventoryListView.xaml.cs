/*
 * Code-behind for the inventory list. Each row's Edit and Delete buttons act on the
 * ProductListRowViewModel of that row. The toolbar buttons export and import Excel through the
 * view model's ExcelService, passing the current role. Each successful change to data is followed
 * by Refresh so the list reloads.
 */
using System;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using ElteDor.App.ViewModels;
using ElteDor.Core.Domain;
using ElteDor.Core.Services;

namespace ElteDor.App.Views.Products;

public partial class InventoryListView : UserControl
{
    public InventoryListView()
    {
        InitializeComponent();
    }

    private InventoryListViewModel? ViewModel => DataContext as InventoryListViewModel;

    private void Edit_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button b || b.DataContext is not ProductListRowViewModel row) return;
        var product = row.Product;
        // The edit window gets the view model's supplier list so its combo can show and select the
        // product's supplier.
        var win = new InventoryEditWindow(product, ViewModel!.Suppliers)
        {
            Owner = Window.GetWindow(this)
        };
        if (win.ShowDialog() == true)
        {
            try
            {
                // Refresh runs only if UpdateProduct did not throw; a duplicate name is reported
                // and the list is left as it was.
                ViewModel!.UpdateProduct(win.Result);
                ViewModel!.Refresh();
            }
            catch (DuplicateProductNameException ex)
            {
                MessageBox.Show(ex.Message, "Trùng tên sản phẩm", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
    }

    private void Delete_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button b || b.DataContext is not ProductListRowViewModel row) return;
        var product = row.Product;
        if (MessageBox.Show($"Xóa sản phẩm \"{product.Name}\" (mã {product.Sku})?", "Xác nhận xóa",
            MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        // Deletes by Id only after a Yes confirmation, then reloads the list.
        ViewModel!.Delete(product.Id);
        ViewModel!.Refresh();
    }

    private void Export_Click(object sender, RoutedEventArgs e)
    {
        // The suggested file name embeds today's date in yyyyMMdd form.
        var dlg = new SaveFileDialog { Filter = "Excel (*.xlsx)|*.xlsx", FileName = $"kho-hang-{DateTime.Now:yyyyMMdd}.xlsx" };
        if (dlg.ShowDialog() != true) return;
        // The workbook is built in memory as a byte array and then written in one call,
        // overwriting whatever file the dialog approved.
        var bytes = ViewModel!.ExcelService.Export(ViewModel.CurrentRole);
        File.WriteAllBytes(dlg.FileName, bytes);
        MessageBox.Show("Đã xuất file Excel thành công.", "Xuất Excel", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private void Import_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog { Filter = "Excel (*.xlsx)|*.xlsx" };
        if (dlg.ShowDialog() != true) return;
        // The stream is disposed when the method ends, after the summary has been shown.
        using var stream = File.OpenRead(dlg.FileName);
        var result = ViewModel!.ExcelService.Import(ViewModel.CurrentRole, stream);
        // Refresh runs before the summary, so the list already reflects the created, updated and
        // overwritten rows.
        ViewModel.Refresh();

        var sb = new StringBuilder();
        sb.AppendLine($"Đã tạo mới: {result.CreatedCount}");
        sb.AppendLine($"Đã sửa: {result.UpdatedCount}");
        sb.AppendLine($"Đã ghi đè (trùng IMEI): {result.OverwrittenCount}");
        // Skipped rows are listed, one per line, only when there are any.
        if (result.SkippedRows.Count > 0)
        {
            sb.AppendLine($"Bỏ qua {result.SkippedRows.Count} dòng lỗi:");
            foreach (var r in result.SkippedRows) sb.AppendLine("- " + r);
        }
        MessageBox.Show(sb.ToString(), "Kết quả nhập Excel", MessageBoxButton.OK, MessageBoxImage.Information);
    }
}
