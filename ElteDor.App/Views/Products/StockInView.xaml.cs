/*
 * Stock-in screen code-behind; it only loads the XAML layout.
 */
using System.Windows.Controls;

namespace ElteDor.App.Views.Products;

public partial class StockInView : UserControl
{
    public StockInView()
    {
        InitializeComponent();
    }
}
