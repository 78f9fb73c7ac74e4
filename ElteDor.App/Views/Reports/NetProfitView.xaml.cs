using System.Windows.Controls;

namespace ElteDor.App.Views.Reports
{
    public partial class NetProfitView : UserControl
    {
        public NetProfitView()
        {
            // Builds the element tree declared in NetProfitView.xaml.
            InitializeComponent();
        }
    }
}
