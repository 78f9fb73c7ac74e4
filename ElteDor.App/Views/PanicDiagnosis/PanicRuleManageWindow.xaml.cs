/*
 * Modal window for managing panic rules. It builds its own PanicRuleManageViewModel from the
 * service and role passed in. Its row buttons forward the clicked PanicRule to that view model,
 * either for editing or, after a Yes/No confirmation, for deletion by Id.
 */
using System.Windows;
using ElteDor.App.ViewModels;
using ElteDor.Core.Domain;
using ElteDor.Core.Services;

namespace ElteDor.App.Views.PanicDiagnosis;

public partial class PanicRuleManageWindow : Window
{
    public PanicRuleManageWindow(PanicDiagnosisService service, string? role)
    {
        InitializeComponent();
        DataContext = new PanicRuleManageViewModel(service, role);
    }

    private PanicRuleManageViewModel? ViewModel => DataContext as PanicRuleManageViewModel;

    private void Edit_Click(object sender, RoutedEventArgs e)
    {
        // The rule comes from the clicked button's DataContext, which is its list row; any other
        // sender or context is ignored.
        if (sender is not System.Windows.Controls.Button b || b.DataContext is not PanicRule rule) return;
        ViewModel!.LoadForEdit(rule);
    }

    private void Delete_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not System.Windows.Controls.Button b || b.DataContext is not PanicRule rule) return;
        if (MessageBox.Show($"Xóa rule \"{rule.Keyword}\"?", "Xác nhận xóa",
            MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        ViewModel!.DeleteById(rule.Id);
    }
}
