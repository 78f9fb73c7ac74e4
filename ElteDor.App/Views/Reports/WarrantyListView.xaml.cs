/*
 * Warranty list screen code-behind; it only loads the XAML layout.
 */
using System.Windows.Controls;

namespace ElteDor.App.Views.Reports;

public partial class WarrantyListView : UserControl
{
    public WarrantyListView()
    {
        InitializeComponent();
    }
}
