using System.Windows;
using System.Windows.Documents;

namespace ElteDor.App.Printing
{
    /// <summary>
    /// Xem trước hóa đơn; nút In mở hộp thoại chọn máy in.
    /// </summary>
    public partial class InvoicePreviewWindow : Window
    {
        public InvoicePreviewWindow(FlowDocument document, string title)
        {
            InitializeComponent();
            Title = title;
            Viewer.Document = document;
        }

        private void Print_Click(object sender, RoutedEventArgs e)
        {
            Viewer.Print();
        }
    }
}
