/*
 * Code-behind for the login window; it only loads its markup.
 */
using System.Windows;
using System.Windows.Controls;

namespace ElteDor.App.Views
{
    public partial class LoginWindow : Window
    {
        public LoginWindow()
        {
            InitializeComponent();
        }
    }
}
