/*
 * Modal editor for one Product, whose layout depends on Type. "phone" shows the phone panel, and
 * any other type shows the spec note, with quantity only for "part" and service kind only for
 * "service". The constructor fills the controls from the product. Save_Click validates the input,
 * builds a new Product that carries over Id, Type and Sku, and exposes it through Result with
 * DialogResult true. The passed product is only read, so the caller decides what to persist.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using ElteDor.Core.Domain;

namespace ElteDor.App.Views.Products;

public partial class InventoryEditWindow : Window
{
    /// <summary>
    /// Supplies the fields the user cannot change here (Id, Type, Sku) and drives the type checks
    /// in Save_Click.
    /// </summary>
    private readonly Product _editingProduct;

    /// <summary>
    /// Set only on a successful save; read it only when ShowDialog returned true.
    /// </summary>
    public Product Result { get; private set; } = null!;

    public InventoryEditWindow(Product productToEdit, List<Supplier> suppliers)
    {
        InitializeComponent();
        _editingProduct = productToEdit;
        SupplierCombo.ItemsSource = suppliers;

        // Types are matched as exact strings. A type that is none of the three still gets the
        // non-phone layout with neither quantity nor service kind, and TypeLabel names it as a
        // service.
        bool isPhone = productToEdit.Type == "phone";
        bool isPart = productToEdit.Type == "part";
        bool isService = productToEdit.Type == "service";

        PhonePanel.Visibility = isPhone ? Visibility.Visible : Visibility.Collapsed;
        OtherPanel.Visibility = isPhone ? Visibility.Collapsed : Visibility.Visible;
        QuantityPanel.Visibility = isPart ? Visibility.Visible : Visibility.Collapsed;
        ServiceKindPanel.Visibility = isService ? Visibility.Visible : Visibility.Collapsed;

        TypeText.Text = $"Mã hàng: {productToEdit.Sku} — Loại: {TypeLabel(productToEdit.Type)}";

        NameBox.Text = productToEdit.Name;
        // Prices are shown in invariant culture so that ParseDecimalOrNull, which parses
        // invariant, reads them back; for example, 1500000.5 round-trips with a dot.
        CostPriceBox.Text = productToEdit.CostPrice?.ToString(CultureInfo.InvariantCulture);
        SalePriceBox.Text = productToEdit.SalePrice?.ToString(CultureInfo.InvariantCulture);

        if (isPhone)
        {
            ImeiBox.Text = productToEdit.Imei;
            CapacityBox.Text = productToEdit.Capacity;
            ColorBox.Text = productToEdit.Color;
            // A null condition preselects the "new" item, matching the default applied on save.
            SelectComboByTag(ConditionCombo, productToEdit.ConditionStatus ?? "new");
            ModelGenerationBox.Text = productToEdit.ModelGeneration;
            // Find returns null when no supplier has that Id, which leaves the combo empty.
            SupplierCombo.SelectedItem = suppliers.Find(s => s.Id == productToEdit.SupplierId);
        }
        else
        {
            SpecNoteBox.Text = productToEdit.SpecNote;
            if (isPart)
                QuantityBox.Text = productToEdit.Quantity.ToString(CultureInfo.InvariantCulture);
            if (isService)
                SelectComboByTag(ServiceKindCombo, productToEdit.ServiceKind ?? "dich_vu");
        }
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        // Hides any error from a previous attempt before validating again.
        ErrorText.Visibility = Visibility.Collapsed;

        if (string.IsNullOrWhiteSpace(NameBox.Text))
        {
            ShowError("Vui lòng nhập tên sản phẩm.");
            return;
        }

        decimal? costPrice = ParseDecimalOrNull(CostPriceBox.Text);
        // Cost price is required and must be positive for every type except service. Blank or
        // unparseable text becomes null and fails here, so "0" and "abc" both show the error.
        if (_editingProduct.Type != "service")
        {
            if (costPrice is not { } cv || cv <= 0m)
            {
                ShowError("Giá nhập phải lớn hơn 0.");
                return;
            }
        }

        // Sale price is optional: blank or unparseable text silently becomes null rather than
        // raising an error.
        var result = new Product
        {
            Id = _editingProduct.Id,
            Type = _editingProduct.Type,
            Sku = _editingProduct.Sku,
            Name = NameBox.Text.Trim(),
            CostPrice = costPrice,
            SalePrice = ParseDecimalOrNull(SalePriceBox.Text)
        };

        if (_editingProduct.Type == "phone")
        {
            // A blank IMEI is stored as null rather than an empty string; the other phone text
            // fields are kept untrimmed, as typed.
            result.Imei = string.IsNullOrWhiteSpace(ImeiBox.Text) ? null : ImeiBox.Text.Trim();
            result.Capacity = CapacityBox.Text;
            result.Color = ColorBox.Text;
            result.ConditionStatus = SelectedTag(ConditionCombo) ?? "new";
            result.ModelGeneration = ModelGenerationBox.Text;
            // With no supplier selected, SupplierId is null.
            result.SupplierId = (SupplierCombo.SelectedItem as Supplier)?.Id;
        }
        else
        {
            result.SpecNote = SpecNoteBox.Text;
            if (_editingProduct.Type == "part")
            {
                // Quantity must parse as a whole number of at least zero, so "-1" or "2.5" fails.
                // On failure the window stays open because DialogResult is not set.
                if (!int.TryParse(QuantityBox.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var q) || q < 0)
                {
                    ShowError("Số lượng phải là số nguyên không âm.");
                    return;
                }
                result.Quantity = q;
            }
            if (_editingProduct.Type == "service")
            {
                result.ServiceKind = SelectedTag(ServiceKindCombo) ?? "dich_vu";
            }
        }

        Result = result;
        // Setting DialogResult closes the window and makes ShowDialog return true.
        DialogResult = true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }

    private void ShowError(string message)
    {
        ErrorText.Text = message;
        ErrorText.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Selects the first item whose Tag equals tag; if none matches, the current selection is left
    /// unchanged.
    /// </summary>
    private static void SelectComboByTag(ComboBox combo, string tag)
    {
        foreach (var item in combo.Items)
        {
            if (item is ComboBoxItem ci && (string)ci.Tag == tag)
            {
                combo.SelectedItem = ci;
                return;
            }
        }
    }

    private static string? SelectedTag(ComboBox combo)
    {
        // Returns null when nothing is selected or when Tag is not a string, which lets callers
        // fall back to a default.
        return (combo.SelectedItem as ComboBoxItem)?.Tag as string;
    }

    private static decimal? ParseDecimalOrNull(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        // NumberStyles.Number allows invariant thousands separators, so "1,500" parses as 1500;
        // text that fails to parse gives null.
        return decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out var v) ? v : null;
    }

    /// <summary>
    /// Any type other than phone or part is labelled as a service.
    /// </summary>
    private static string TypeLabel(string type) => type switch
    {
        "phone" => "Điện thoại/MTB",
        "part" => "Linh kiện/Phụ kiện",
        _ => "Dịch vụ"
    };
}
