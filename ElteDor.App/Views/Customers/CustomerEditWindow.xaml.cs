/*
 * Modal dialog that fills its fields from an existing customer or starts empty for a new one. On
 * save it checks the name and builds a new Customer with trimmed values in Result. The caller
 * should read Result only after ShowDialog returns true, because cancelling sets the dialog result
 * to false and leaves Result null.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using ElteDor.Core.Domain;

namespace ElteDor.App.Views.Customers
{
    public partial class CustomerEditWindow : Window
    {
        /// <summary>
        /// Null when adding; when editing, it supplies the Id, Code and CreatedAt that are copied
        /// into Result.
        /// </summary>
        private readonly Customer _editingCustomer;

        public Customer Result { get; private set; }

        public CustomerEditWindow(Customer customerToEdit = null)
        {
            InitializeComponent();
            _editingCustomer = customerToEdit;

            // The code is only displayed as text; when adding, a message says it will be generated
            // automatically.
            if (customerToEdit != null)
            {
                Title = "Sửa khách hàng";
                CodeText.Text = $"Mã khách hàng: {customerToEdit.Code}";
                NameBox.Text = customerToEdit.Name;
                PhoneBox.Text = customerToEdit.Phone;
                AddressBox.Text = customerToEdit.Address;
                EmailBox.Text = customerToEdit.Email;
                NoteBox.Text = customerToEdit.Note;
            }
            else
            {
                Title = "Thêm khách hàng";
                CodeText.Text = "Mã khách hàng sẽ được tự động sinh.";
            }
        }

        public void ShowError(string message)
        {
            ErrorText.Text = message;
            ErrorText.Visibility = Visibility.Visible;
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            ErrorText.Visibility = Visibility.Collapsed;
            // Name is the only required field; whitespace-only text counts as empty and keeps the
            // dialog open with the error shown.
            if (string.IsNullOrWhiteSpace(NameBox.Text))
            {
                ShowError("Vui lòng nhập tên khách hàng.");
                return;
            }

            // Blank optional fields become null rather than empty strings; a new customer gets Id
            // 0, a null Code and a default CreatedAt.
            Result = new Customer
            {
                Id = _editingCustomer?.Id ?? 0,
                Code = _editingCustomer?.Code,
                Name = NameBox.Text.Trim(),
                Phone = string.IsNullOrWhiteSpace(PhoneBox.Text) ? null : PhoneBox.Text.Trim(),
                Address = string.IsNullOrWhiteSpace(AddressBox.Text) ? null : AddressBox.Text.Trim(),
                Email = string.IsNullOrWhiteSpace(EmailBox.Text) ? null : EmailBox.Text.Trim(),
                Note = string.IsNullOrWhiteSpace(NoteBox.Text) ? null : NoteBox.Text.Trim(),
                CreatedAt = _editingCustomer?.CreatedAt ?? default(DateTime)
            };

            DialogResult = true;
        }

        private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
    }
}
