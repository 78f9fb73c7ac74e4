/*
 * Code-behind for a user control that only loads its XAML-defined content.
 */
namespace ElteDor.App.Views.Common
{
    public partial class PlaceholderView : System.Windows.Controls.UserControl
    {
        public PlaceholderView()
        {
            InitializeComponent();
        }
    }
}
