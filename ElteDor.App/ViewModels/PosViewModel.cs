/*
 * Drives the point-of-sale screen. Typing in the search box loads products that can be sold,
 * picking a result adds or merges a cart line, and the totals are computed from the cart lines and
 * the discount text each time they are read. Customer search runs only for the "manager" role.
 * Submit turns the payment flags, the discount and the cart lines into a SaleRequest for
 * SalesService.CreateSale, then resets the screen and raises SaleCompleted with the new sale id.
 * Subtotal, DiscountAmount and GrandTotal have no backing fields, so RaiseTotalsChanged must be
 * called whenever the cart, a line or the discount changes.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using ElteDor.App.Common;
using ElteDor.Core.Domain;
using ElteDor.Core.Services;

namespace ElteDor.App.ViewModels;

/// <summary>
/// ViewModel cho màn hình Bán hàng: tìm sản phẩm, tạo giỏ, chọn khách, thanh toán, giảm giá.
/// </summary>
public class PosViewModel : ObservableObject
{
    private readonly ProductService _productService;
    private readonly SalesService _salesService;
    private readonly CustomerService _customerService;
    private readonly string _role;

    private string? _searchText;
    private Seller? _selectedSeller;
    private Customer? _selectedCustomer;
    private string? _customerSearchText;
    private bool _isCash = true;
    private bool _isTransfer;
    private bool _isCard;
    private bool _isWallet;
    private bool _isDebt;
    private string _discountType = "amount";
    private string? _discountValueText;
    private string? _note;
    private string? _errorMessage;
    private string? _successMessage;

    public PosViewModel(ProductService productService, SalesService salesService, CustomerService customerService,
                        List<Seller> sellers, string role)
    {
        _productService = productService;
        _salesService = salesService;
        _customerService = customerService;
        _role = role;
        Sellers = sellers;

        SearchResults = new ObservableCollection<ProductSearchResultViewModel>();
        CustomerSearchResults = new ObservableCollection<Customer>();
        Cart = new ObservableCollection<CartLineViewModel>();
        // CartCount and CartIsEmpty are computed from Cart, so this handler is the only thing that
        // refreshes them on add, remove or clear.
        Cart.CollectionChanged += (_, _) =>
        {
            OnPropertyChanged(nameof(CartCount));
            OnPropertyChanged(nameof(CartIsEmpty));
        };

        // Parameters are cast with "as", so a parameter of the wrong type becomes null. AddToCart
        // and RemoveFromCart then do nothing, but SelectCustomerCommand clears the selected
        // customer.
        AddToCartCommand = new RelayCommand(p => AddToCart((p as ProductSearchResultViewModel)?.Product));
        RemoveFromCartCommand = new RelayCommand(l => RemoveFromCart(l as CartLineViewModel));
        SelectCustomerCommand = new RelayCommand(c => SelectCustomer(c as Customer));
        ClearCustomerCommand = new RelayCommand(() => SelectCustomer(null));
        SubmitCommand = new RelayCommand(Submit);
    }

    /// <summary>
    /// An exact, case-sensitive match, so "Manager" does not count.
    /// </summary>
    public bool IsManager => _role == "manager";
    public List<Seller> Sellers { get; }

    public Seller? SelectedSeller { get => _selectedSeller; set => SetProperty(ref _selectedSeller, value); }

    // --- Kết quả tìm sản phẩm ---
    public ObservableCollection<ProductSearchResultViewModel> SearchResults { get; }

    // --- Giỏ hàng ---
    public ObservableCollection<CartLineViewModel> Cart { get; }
    public int CartCount => Cart.Count;
    public bool CartIsEmpty => Cart.Count == 0;

    public string? SearchText
    {
        get => _searchText;
        set
        {
            if (SetProperty(ref _searchText, value))
            {
                // SearchHasNoResults is raised inside RunProductSearch after the results are
                // reloaded, because it depends on the new count.
                RunProductSearch();
                OnPropertyChanged(nameof(SearchActive));
            }
        }
    }

    public bool SearchActive => !string.IsNullOrWhiteSpace(SearchText);
    public bool SearchHasNoResults => SearchActive && SearchResults.Count == 0;

    // --- Khách hàng ---
    public Customer? SelectedCustomer
    {
        get => _selectedCustomer;
        private set
        {
            if (SetProperty(ref _selectedCustomer, value))
            {
                // These three display values are computed from SelectedCustomer, so they refresh
                // only through these notifications.
                OnPropertyChanged(nameof(CustomerDisplayText));
                OnPropertyChanged(nameof(HasCustomer));
                OnPropertyChanged(nameof(SelectedCustomerInitial));
            }
        }
    }
    /// <summary>
    /// With no customer selected the sale is labelled as a walk-in buyer; otherwise the label reads
    /// like "Name (phone) — code".
    /// </summary>
    public string CustomerDisplayText =>
        SelectedCustomer is null ? "Khách lẻ" : $"{SelectedCustomer.Name} ({SelectedCustomer.Phone}) — {SelectedCustomer.Code}";
    public bool HasCustomer => SelectedCustomer != null;
    /// <summary>
    /// Takes the first character after trimming; a blank name or one of only spaces gives "?".
    /// </summary>
    public string SelectedCustomerInitial =>
        !string.IsNullOrWhiteSpace(SelectedCustomer?.Name) ? SelectedCustomer!.Name.Trim().Substring(0, 1).ToUpperInvariant() : "?";
    public ObservableCollection<Customer> CustomerSearchResults { get; }
    /// <summary>
    /// Always false for non-managers, whatever has been typed.
    /// </summary>
    public bool CustomerSearchActive => IsManager && !string.IsNullOrWhiteSpace(CustomerSearchText);
    public bool CustomerSearchHasNoResults => CustomerSearchActive && CustomerSearchResults.Count == 0;
    public string? CustomerSearchText
    {
        get => _customerSearchText;
        set
        {
            if (SetProperty(ref _customerSearchText, value))
            {
                // Setting the text to null, as SelectCustomer does, also runs the search, which
                // then only empties the results.
                RunCustomerSearch();
                OnPropertyChanged(nameof(CustomerSearchActive));
            }
        }
    }

    // --- Thanh toán ---
    public bool IsCash { get => _isCash; set => SetProperty(ref _isCash, value); }
    public bool IsTransfer { get => _isTransfer; set => SetProperty(ref _isTransfer, value); }
    public bool IsCard { get => _isCard; set => SetProperty(ref _isCard, value); }
    public bool IsWallet { get => _isWallet; set => SetProperty(ref _isWallet, value); }
    public bool IsDebt { get => _isDebt; set => SetProperty(ref _isDebt, value); }

    // --- Giảm giá ---
    public string DiscountType
    {
        get => _discountType;
        // Both discount inputs feed DiscountAmount, so each change re-raises all three totals.
        set { if (SetProperty(ref _discountType, value)) RaiseTotalsChanged(); }
    }
    public string? DiscountValueText
    {
        get => _discountValueText;
        set { if (SetProperty(ref _discountValueText, value)) RaiseTotalsChanged(); }
    }
    public string? Note { get => _note; set => SetProperty(ref _note, value); }

    // --- Tổng ---
    public decimal Subtotal => Cart.Sum(l => l.LineTotal);
    public decimal DiscountAmount
    {
        get
        {
            // Parsed with the invariant culture and NumberStyles.Number, so "1,000.5" reads as
            // 1000.5 and "1.000" reads as 1. Null or unparsable text counts as 0. An empty
            // DiscountType is passed as null.
            decimal discountValue = decimal.TryParse(DiscountValueText, System.Globalization.NumberStyles.Number,
                System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : 0m;
            return PricingCalculator.ComputeDiscount(Subtotal, string.IsNullOrEmpty(DiscountType) ? null : DiscountType, discountValue);
        }
    }
    public decimal GrandTotal => PricingCalculator.ComputeGrandTotal(Subtotal, DiscountAmount);

    public string? ErrorMessage { get => _errorMessage; set => SetProperty(ref _errorMessage, value); }
    public string? SuccessMessage { get => _successMessage; set => SetProperty(ref _successMessage, value); }

    public RelayCommand AddToCartCommand { get; }
    public RelayCommand RemoveFromCartCommand { get; }
    public RelayCommand SelectCustomerCommand { get; }
    public RelayCommand ClearCustomerCommand { get; }
    public RelayCommand SubmitCommand { get; }

    /// <summary>
    /// The argument is the SaleId returned by CreateSale.
    /// </summary>
    public event EventHandler<long>? SaleCompleted;

    /// <summary>Gắn vào giỏ hàng khách hàng mới vừa được tạo từ bên ngoài.</summary>
    public void RegisterNewCustomer(Customer customer) => SelectCustomer(customer);

    private void RunProductSearch()
    {
        SearchResults.Clear();
        if (!string.IsNullOrWhiteSpace(SearchText))
        {
            // Asks for at most 20 products matching the text.
            foreach (var p in _productService.SearchAvailableForSale(SearchText!, 20))
                SearchResults.Add(new ProductSearchResultViewModel(p));
        }
        OnPropertyChanged(nameof(SearchHasNoResults));
    }

    private void RunCustomerSearch()
    {
        CustomerSearchResults.Clear();
        if (IsManager && !string.IsNullOrWhiteSpace(CustomerSearchText))
        {
            // Requests page 1 with 8 customers per page, passing the role along with the search
            // text.
            foreach (var c in _customerService.ListPaginated(_role, 1, 8, CustomerSearchText!))
                CustomerSearchResults.Add(c);
        }
        OnPropertyChanged(nameof(CustomerSearchHasNoResults));
    }

    private void SelectCustomer(Customer? customer)
    {
        SelectedCustomer = customer;
        // Clearing the text empties the results through RunCustomerSearch. The explicit Clear
        // below also covers the case where the text was already null and no search ran.
        CustomerSearchText = null;
        CustomerSearchResults.Clear();
    }

    private void AddToCart(Product? product)
    {
        if (product is null) return;
        // A phone can appear on only one line, so adding it again is ignored. A part merges into
        // its existing line. Any other type, such as a service, always gets a new line: adding the
        // same part twice gives one line with Qty 2, while the same service twice gives two lines.
        if (product.Type == "phone" && Cart.Any(l => l.Product.Id == product.Id)) return;

        var existing = product.Type == "part" ? Cart.FirstOrDefault(l => l.Product.Id == product.Id) : null;
        if (existing != null) existing.Qty++;
        else
        {
            var line = new CartLineViewModel(product);
            // Editing a line's own properties after it is added, such as quantity or price,
            // re-raises the totals through this handler.
            line.PropertyChanged += (_, _) => RaiseTotalsChanged();
            Cart.Add(line);
        }
        // Clearing SearchText below runs RunProductSearch, which empties SearchResults.
        RaiseTotalsChanged();
        // Sau khi thêm vào giỏ -> xóa ô tìm kiếm để nhập mã hàng kế tiếp.
        SearchText = null;
    }

    private void RemoveFromCart(CartLineViewModel? line)
    {
        if (line is null) return;
        Cart.Remove(line);
        RaiseTotalsChanged();
    }

    private void RaiseTotalsChanged()
    {
        // All three are raised because GrandTotal depends on DiscountAmount, and both depend on
        // Subtotal.
        OnPropertyChanged(nameof(Subtotal));
        OnPropertyChanged(nameof(DiscountAmount));
        OnPropertyChanged(nameof(GrandTotal));
    }

    private void Submit()
    {
        // Messages from the previous attempt are cleared before validation, so only the current
        // outcome is shown.
        ErrorMessage = null;
        SuccessMessage = null;
        if (Cart.Count == 0) { ErrorMessage = "Giỏ hàng trống."; return; }

        var methods = new List<string>();
        if (IsCash) methods.Add("cash");
        if (IsTransfer) methods.Add("transfer");
        if (IsCard) methods.Add("card");
        if (IsWallet) methods.Add("wallet");
        if (IsDebt) methods.Add("debt");
        // If no method is ticked, the sale is recorded as cash.
        if (methods.Count == 0) methods.Add("cash");

        // Uses the same parsing as DiscountAmount, so the value sent matches the one shown in the
        // totals.
        decimal discountValue = decimal.TryParse(DiscountValueText, System.Globalization.NumberStyles.Number,
            System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : 0m;

        // The IMEI, cost override, warranty and note of a line are sent only when the line is a
        // service; for other lines they are null.
        var req = new SaleRequest
        {
            SellerId = SelectedSeller?.Id,
            CustomerId = SelectedCustomer?.Id,
            PaymentMethods = methods,
            Note = Note,
            DiscountType = string.IsNullOrEmpty(DiscountType) ? null : DiscountType,
            DiscountValue = discountValue,
            Lines = Cart.Select(l => new SaleLineInput
            {
                ProductId = l.Product.Id,
                Qty = l.Qty,
                SalePrice = l.SalePrice,
                CostPriceOverride = l.IsService ? l.CostPriceOverride : null,
                Imei = l.IsService ? l.Imei : null,
                WarrantyMonths = l.IsService ? l.ParsedWarrantyMonths() : null,
                Note = l.IsService ? l.Note : null
            }).ToList()
        };

        try
        {
            // Only the three exception types below are caught and shown. Any other exception
            // leaves this method, and the cart and inputs are kept as they were.
            var result = _salesService.CreateSale(req);
            SuccessMessage = $"Đã bán đơn {result.SaleCode} — tổng thu {result.Total:N0}đ.";
            // The cart is reset before SaleCompleted is raised, so handlers see an empty screen.
            ResetCart();
            SaleCompleted?.Invoke(this, result.SaleId);
        }
        catch (EmptyCartException e) { ErrorMessage = e.Message; }
        catch (ProductMissingException e) { ErrorMessage = e.Message; }
        catch (ExceedsStockException e) { ErrorMessage = e.Message; }
    }

    private void ResetCart()
    {
        Cart.Clear();
        SelectedCustomer = null;
        // Payment goes back to cash only, which matches the initial field values.
        IsCash = true; IsTransfer = false; IsCard = false; IsWallet = false; IsDebt = false;
        // The type becomes empty rather than "amount", and both DiscountAmount and Submit treat an
        // empty type as null.
        DiscountType = "";
        DiscountValueText = null;
        Note = null;
        RaiseTotalsChanged();
    }
}
