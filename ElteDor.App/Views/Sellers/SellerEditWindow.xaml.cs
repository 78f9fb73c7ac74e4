/*
 * Dialog that adds a new seller or edits an existing one. When a seller is passed in, it fills the
 * fields and keeps that seller's id and creation time. Save checks the name and base salary, then
 * builds a new Seller from the boxes.
 */
using System.Globalization;
using System.Windows;
using ElteDor.Core.Domain;

namespace ElteDor.App.Views.Sellers
{
    public partial class SellerEditWindow : Window
    {
        private readonly Seller? _editingSeller;

        public Seller? Result { get; private set; }

        public SellerEditWindow(Seller? sellerToEdit = null)
        {
            InitializeComponent();
            _editingSeller = sellerToEdit;
            if (sellerToEdit is not null)
            {
                Title = "Sửa người bán";
                NameBox.Text = sellerToEdit.Name;
                BranchBox.Text = sellerToEdit.Branch;
                BaseSalaryBox.Text = sellerToEdit.BaseSalary.ToString(CultureInfo.InvariantCulture);
            }
            else
            {
                Title = "Thêm người bán";
            }
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            ErrorText.Visibility = Visibility.Collapsed;

            if (string.IsNullOrWhiteSpace(NameBox.Text))
            {
                ShowError("Vui lòng nhập tên người bán.");
                return;
            }
            // NumberStyles.Number allows thousands separators under the invariant culture, so
            // "1,500" is read as 1500. Negative values are rejected.
            if (!decimal.TryParse(BaseSalaryBox.Text, NumberStyles.Number, CultureInfo.InvariantCulture, out var salary) || salary < 0)
            {
                ShowError("Lương cơ bản phải là số không âm.");
                return;
            }

            Result = new Seller
            {
                Id = _editingSeller?.Id ?? 0,
                Name = NameBox.Text.Trim(),
                Branch = string.IsNullOrWhiteSpace(BranchBox.Text) ? null : BranchBox.Text.Trim(),
                BaseSalary = salary,
                CreatedAt = _editingSeller?.CreatedAt ?? default
            };
            DialogResult = true;
        }

        private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;

        private void ShowError(string message)
        {
            ErrorText.Text = message;
            ErrorText.Visibility = Visibility.Visible;
        }
    }
}
