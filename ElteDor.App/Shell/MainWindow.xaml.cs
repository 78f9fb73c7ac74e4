using System.Windows;

namespace ElteDor.App.Shell
{
    /// <summary>
    /// Main shell window; App sets its DataContext to a MainViewModel.
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
        }
    }
}
