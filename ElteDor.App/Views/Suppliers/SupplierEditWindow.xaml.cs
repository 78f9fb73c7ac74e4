/*
 * Modal dialog for adding or editing one supplier. When a supplier is passed in, its name is
 * prefilled, and Save keeps its Id and CreatedAt in a new Supplier placed in Result. Saving that
 * object is left to the caller.
 */
using System.Windows;
using System.Windows.Controls;
using ElteDor.Core.Domain;

namespace ElteDor.App.Views.Suppliers
{
    public partial class SupplierEditWindow : Window
    {
        /// <summary>
        /// Only read, never modified; null means a new supplier is being added.
        /// </summary>
        private readonly Supplier _editingSupplier;
        public Supplier Result { get; private set; }

        public SupplierEditWindow(Supplier supplierToEdit = null)
        {
            InitializeComponent();
            _editingSupplier = supplierToEdit;

            if (supplierToEdit != null)
            {
                Title = "Sửa nhà cung cấp";
                NameBox.Text = supplierToEdit.Name;
            }
            else
            {
                Title = "Thêm nhà cung cấp";
            }
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            // A blank or whitespace-only name shows the error and keeps the dialog open.
            if (string.IsNullOrWhiteSpace(NameBox.Text))
            {
                ErrorText.Text = "Vui lòng nhập tên nhà cung cấp.";
                ErrorText.Visibility = Visibility.Visible;
                return;
            }

            // A new supplier gets Id 0 and a default CreatedAt. Setting DialogResult closes the
            // dialog, and ShowDialog then returns true.
            Result = new Supplier
            {
                Id = _editingSupplier?.Id ?? 0,
                Name = NameBox.Text.Trim(),
                CreatedAt = _editingSupplier?.CreatedAt ?? default
            };
            DialogResult = true;
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}
