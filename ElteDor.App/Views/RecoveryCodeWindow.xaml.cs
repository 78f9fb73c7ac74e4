/*
 * Shows a recovery code with copy and close buttons; if the clipboard throws a COMException, the
 * code is selected instead so it can be copied by hand.
 */
namespace ElteDor.App.Views;

using System.Runtime.InteropServices;
using System.Windows;

public partial class RecoveryCodeWindow : Window
{
    public RecoveryCodeWindow(string code)
    {
        this.InitializeComponent();
        this.CodeBox.Text = code;
    }

    private void Copy_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            Clipboard.SetText(this.CodeBox.Text);
        }
        catch (COMException)
        {
            this.CodeBox.SelectAll();
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e) => this.Close();
}
