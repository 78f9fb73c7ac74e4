/*
 * Code-behind for the panic-log screen. It gets raw log text into the bound
 * PanicDiagnosisViewModel in one of two ways: read straight from a chosen file, or extracted from
 * a screenshot by PanicImageOcrService. It also opens modal windows for rule management and SMC
 * code lookup. Each handler reads the view model from DataContext at click time, so the view must
 * already be bound before any button is used.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;
using ElteDor.App.Common;
using ElteDor.App.ViewModels;
using ElteDor.Core.Services;

namespace ElteDor.App.Views.PanicDiagnosis;

public partial class PanicDiagnosisView : UserControl
{
    public PanicDiagnosisView()
    {
        InitializeComponent();
    }

    private PanicDiagnosisViewModel? ViewModel => DataContext as PanicDiagnosisViewModel;

    private void ChooseFile_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Filter = "Panic log (*.ips;*.txt;*.plist)|*.ips;*.txt;*.plist|Tất cả file (*.*)|*.*"
        };
        // ShowDialog returns bool?, so comparing with true treats both cancel (false) and null as
        // no selection.
        if (dialog.ShowDialog() == true)
        {
            ViewModel!.RawContent = File.ReadAllText(dialog.FileName);
        }
    }

    private void ChooseImage_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Filter = "Ảnh (*.png;*.jpg;*.jpeg;*.bmp)|*.png;*.jpg;*.jpeg;*.bmp|Tất cả file (*.*)|*.*"
        };
        if (dialog.ShowDialog() != true) return;

        // The wait cursor is set for the whole application; the finally block restores the default
        // even when OCR throws.
        Mouse.OverrideCursor = Cursors.Wait;
        try
        {
            var text = PanicImageOcrService.ExtractText(dialog.FileName);
            // OCR text goes through SetRawContentFromOcrText rather than the RawContent setter
            // used for files.
            ViewModel!.SetRawContentFromOcrText(text);
        }
        catch (PanicImageOcrException ex)
        {
            // Only PanicImageOcrException is caught and shown as a warning; any other exception
            // propagates after the cursor is reset.
            MessageBox.Show(ex.Message, "Không đọc được ảnh", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            Mouse.OverrideCursor = null;
        }
    }

    private void ManageRules_Click(object sender, RoutedEventArgs e)
    {
        // The rule window gets the view model's own service and role, so rule edits go through the
        // same PanicDiagnosisService instance.
        var window = new PanicRuleManageWindow(ViewModel!.Service, ViewModel.Role)
        {
            Owner = Window.GetWindow(this)
        };
        window.ShowDialog();
    }

    private void SmcLookup_Click(object sender, RoutedEventArgs e)
    {
        // SMC lookup takes its service from the AppServices static rather than from the view
        // model.
        var window = new SmcCodeLookupWindow(AppServices.SmcCodeService, ViewModel!.Role)
        {
            Owner = Window.GetWindow(this)
        };
        window.ShowDialog();
    }
}
