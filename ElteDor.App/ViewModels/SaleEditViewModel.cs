/*
 * Edits a sale that is already saved. The constructor rebuilds the cart, seller, customer, payment
 * flags, discount and note from the stored sale and its items, and the bound properties then let
 * the user change them. Subtotal, DiscountAmount and GrandTotal are computed each time they are
 * read, and RaiseTotalsChanged tells the view to read them again. Product and customer searches
 * rerun whenever their text changes and fill their result collections from the services. Lines
 * that came from the stored sale keep their SaleItemId and lines added here have none, and Save
 * uses that difference to send existing items by id and new ones by product id.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using ElteDor.App.Common;
using ElteDor.Core.Domain;
using ElteDor.Core.Services;

namespace ElteDor.App.ViewModels
{
    /// <summary>
    /// ViewModel for editing an existing sale.
    /// The cart is pre-seeded from the sale's existing line items, and saving calls
    /// SalesService.UpdateSale.
    /// </summary>
    public class SaleEditViewModel : ObservableObject
    {
        /// <summary>
        /// Customer search and the sale update pass the role, so list contents and permitted edits
        /// follow the role given at construction.
        /// </summary>
        private readonly ProductService _productService;
        private readonly SalesService _salesService;
        private readonly CustomerService _customerService;
        /// <summary>
        /// Id of the sale being edited; UpdateSale receives it together with the request built in
        /// Save.
        /// </summary>
        private readonly long _saleId;
        private readonly string _role;

        private string _searchText;
        private Seller _selectedSeller;
        private Customer _selectedCustomer;
        private string _customerSearchText;
        private bool _isCash;
        private bool _isTransfer;
        private bool _isCard;
        private bool _isWallet;
        private bool _isDebt;
        /// <summary>
        /// Starts as an empty string, not null. Empty means no discount type, and both
        /// DiscountAmount and Save turn it into null before passing it on.
        /// </summary>
        private string _discountType = "";
        private string _discountValueText;
        private string _note;
        private string _errorMessage;

        public SaleEditViewModel(
            ProductService productService,
            SalesService salesService,
            CustomerService customerService,
            List<Seller> sellers,
            Sale sale,
            List<SaleItem> items,
            Customer currentCustomer,
            string role)
        {
            _productService = productService;
            _salesService = salesService;
            _customerService = customerService;
            _saleId = sale.Id;
            _role = role;
            Sellers = sellers;

            SaleCode = sale.SaleCode;

            SearchResults = new ObservableCollection<ProductSearchResultViewModel>();
            CustomerSearchResults = new ObservableCollection<Customer>();

            // The cart is filled before any setter below runs, so the totals notifications raised
            // by DiscountType and DiscountValueText already see the seeded lines if a listener
            // reads Subtotal.
            Cart = new ObservableCollection<CartLineViewModel>();
            foreach (var item in items)
            {
                Cart.Add(FromSaleItem(item));
            }
            // Seeded lines get the same totals handler that AddToCart attaches to new lines, so
            // any change a line reports updates the totals.
            foreach (var line in Cart)
            {
                line.PropertyChanged += (_, __) => RaiseTotalsChanged();
            }

            // Null when the sale has no seller or its seller is not in the supplied list. The
            // seller then starts unselected and Save sends a null SellerId.
            SelectedSeller = sellers.FirstOrDefault(s => s.Id == sale.SellerId);
            SelectedCustomer = currentCustomer;
            // Each flag is set when the stored codes contain that exact code, so a sale stored
            // with "cash" and "debt" starts with both ticked.
            IsCash = sale.PaymentMethods.Contains("cash");
            IsTransfer = sale.PaymentMethods.Contains("transfer");
            IsCard = sale.PaymentMethods.Contains("card");
            IsWallet = sale.PaymentMethods.Contains("wallet");
            IsDebt = sale.PaymentMethods.Contains("debt");
            DiscountType = sale.DiscountType ?? "";
            // A value of zero or below shows as an empty box. Invariant culture writes 12.5 as
            // "12.5", the same form that DiscountAmount and Save parse back, so the value survives
            // the round trip on any machine culture.
            DiscountValueText = sale.DiscountValue > 0
                ? sale.DiscountValue.ToString(System.Globalization.CultureInfo.InvariantCulture)
                : null;
            Note = sale.Note;

            // The commands receive the clicked item as their parameter. A parameter of another
            // type becomes null, and AddToCart, RemoveFromCart or SelectCustomer get null.
            AddToCartCommand = new RelayCommand(p => AddToCart((p as ProductSearchResultViewModel)?.Product));
            RemoveFromCartCommand = new RelayCommand(l => RemoveFromCart(l as CartLineViewModel));
            SelectCustomerCommand = new RelayCommand(c => SelectCustomer(c as Customer));
            ClearCustomerCommand = new RelayCommand(() => SelectCustomer(null));
            SaveCommand = new RelayCommand(Save);
        }

        /// <summary>Builds a cart line from an existing sale item snapshot.</summary>
        private static CartLineViewModel FromSaleItem(SaleItem item)
        {
            // Builds the product from the item's snapshot fields rather than loading it, so the
            // line shows what was recorded at sale time. A missing product id snapshot becomes 0.
            var product = new Product
            {
                Id = item.ProductIdSnapshot ?? 0,
                Type = item.ProductType,
                Name = item.NameSnapshot,
                Imei = item.ImeiSnapshot,
                SpecNote = item.MetaSnapshot,
                CostPrice = item.CostPriceSnapshot,
                SalePrice = item.SalePriceSnapshot
            };

            // SaleItemId marks this as an existing line. AddToCart never merges parts into it, and
            // Save sends this id with a null ProductId.
            return new CartLineViewModel(product)
            {
                SaleItemId = item.Id,
                Qty = item.Qty,
                SalePrice = item.SalePriceSnapshot,
                Imei = item.ImeiSnapshot,
                WarrantyMonthsText = item.WarrantyMonthsSnapshot?.ToString(System.Globalization.CultureInfo.InvariantCulture),
                Note = item.NoteSnapshot
            };
        }

        public string SaleCode { get; }

        public List<Seller> Sellers { get; }

        public Seller SelectedSeller
        {
            get => _selectedSeller;
            set => SetProperty(ref _selectedSeller, value);
        }

        public Customer SelectedCustomer
        {
            get => _selectedCustomer;
            // Private, so customer changes go through SelectCustomer, which also resets the
            // search. The three derived display properties are raised only when SetProperty
            // reports a change.
            private set
            {
                if (SetProperty(ref _selectedCustomer, value))
                {
                    OnPropertyChanged(nameof(CustomerDisplayText));
                    OnPropertyChanged(nameof(HasCustomer));
                    OnPropertyChanged(nameof(SelectedCustomerInitial));
                }
            }
        }

        public string CustomerDisplayText => SelectedCustomer == null
            ? "Khách lẻ"
            : $"{SelectedCustomer.Name} ({SelectedCustomer.Phone}) — {SelectedCustomer.Code}";

        public bool HasCustomer => SelectedCustomer != null;

        /// <summary>First letter of the selected customer's name, uppercased.</summary>
        public string SelectedCustomerInitial =>
            string.IsNullOrEmpty(SelectedCustomer?.Name) ? "?" : SelectedCustomer.Name.Trim().Substring(0, 1).ToUpperInvariant();

        public ObservableCollection<Customer> CustomerSearchResults { get; }

        public bool CustomerSearchActive => !string.IsNullOrWhiteSpace(CustomerSearchText);

        /// <summary>
        /// True only while search text is present and returned nothing, so an empty box never shows
        /// the no-results state.
        /// </summary>
        public bool CustomerSearchHasNoResults => CustomerSearchActive && CustomerSearchResults.Count == 0;

        public string CustomerSearchText
        {
            get => _customerSearchText;
            set
            {
                // The search runs before CustomerSearchActive is raised, so the result list
                // already matches the new text when the view reacts.
                if (SetProperty(ref _customerSearchText, value))
                {
                    RunCustomerSearch();
                    OnPropertyChanged(nameof(CustomerSearchActive));
                }
            }
        }

        public ObservableCollection<ProductSearchResultViewModel> SearchResults { get; }

        public bool SearchActive => !string.IsNullOrWhiteSpace(SearchText);

        public bool SearchHasNoResults => SearchActive && SearchResults.Count == 0;

        public string SearchText
        {
            get => _searchText;
            set
            {
                // Same order as the customer search: the results are rebuilt first, then
                // SearchActive is raised.
                if (SetProperty(ref _searchText, value))
                {
                    RunProductSearch();
                    OnPropertyChanged(nameof(SearchActive));
                }
            }
        }

        public ObservableCollection<CartLineViewModel> Cart { get; }

        public bool IsCash
        {
            get => _isCash;
            set => SetProperty(ref _isCash, value);
        }

        public bool IsTransfer
        {
            get => _isTransfer;
            set => SetProperty(ref _isTransfer, value);
        }

        public bool IsCard
        {
            get => _isCard;
            set => SetProperty(ref _isCard, value);
        }

        public bool IsWallet
        {
            get => _isWallet;
            set => SetProperty(ref _isWallet, value);
        }

        public bool IsDebt
        {
            get => _isDebt;
            set => SetProperty(ref _isDebt, value);
        }

        public string DiscountType
        {
            get => _discountType;
            set
            {
                // Only the discount type and value affect totals, so only these two setters call
                // RaiseTotalsChanged. The payment flags and note notify only themselves.
                if (SetProperty(ref _discountType, value))
                {
                    RaiseTotalsChanged();
                }
            }
        }

        public string DiscountValueText
        {
            get => _discountValueText;
            set
            {
                if (SetProperty(ref _discountValueText, value))
                {
                    RaiseTotalsChanged();
                }
            }
        }

        public string Note
        {
            get => _note;
            set => SetProperty(ref _note, value);
        }

        /// <summary>
        /// Recomputed from the current lines on every read, with no cached value. An empty cart
        /// gives 0.
        /// </summary>
        public decimal Subtotal => Cart.Sum(l => l.LineTotal);

        public decimal DiscountAmount
        {
            get
            {
                // Null, empty or unparseable text counts as 0, so a half-typed value like "abc"
                // gives no discount. An empty type reaches the calculator as null.
                var parsed = decimal.TryParse(DiscountValueText,
                    System.Globalization.NumberStyles.Number,
                    System.Globalization.CultureInfo.InvariantCulture,
                    out var d) ? d : 0m;
                return PricingCalculator.ComputeDiscount(Subtotal, string.IsNullOrEmpty(DiscountType) ? null : DiscountType, parsed);
            }
        }

        /// <summary>
        /// Derived from Subtotal and DiscountAmount on each read, so one RaiseTotalsChanged call
        /// keeps all three figures consistent.
        /// </summary>
        public decimal GrandTotal => PricingCalculator.ComputeGrandTotal(Subtotal, DiscountAmount);

        public string ErrorMessage
        {
            get => _errorMessage;
            set => SetProperty(ref _errorMessage, value);
        }

        /// <summary>True once the sale has been updated successfully.</summary>
        public bool Saved { get; private set; }

        public RelayCommand AddToCartCommand { get; }

        public RelayCommand RemoveFromCartCommand { get; }

        public RelayCommand SelectCustomerCommand { get; }

        public RelayCommand ClearCustomerCommand { get; }

        public RelayCommand SaveCommand { get; }

        /// <summary>Invoked after a successful update, when set.</summary>
        public Action RequestClose { get; set; }

        private void RunProductSearch()
        {
            // Results are cleared first, so blank or whitespace text leaves an empty list and
            // makes no service call.
            SearchResults.Clear();
            if (!string.IsNullOrWhiteSpace(SearchText))
            {
                foreach (var product in _productService.SearchAvailableForSale(SearchText, 20))
                {
                    SearchResults.Add(new ProductSearchResultViewModel(product));
                }
            }

            // Raised after the rebuild so the no-results flag reflects the new contents.
            OnPropertyChanged(nameof(SearchHasNoResults));
        }

        /// <summary>
        /// Adds a product to the cart. A phone can only appear once; a part is merged into
        /// an existing newly added line (one without a SaleItemId) of the same product.
        /// </summary>
        private void AddToCart(Product product)
        {
            // Null also arrives when the command parameter was not a search result.
            if (product == null)
            {
                return;
            }

            // A phone is checked against every line, including those from the stored sale, so the
            // same phone cannot be added twice.
            if (product.Type == "phone" && Cart.Any(l => l.Product.Id == product.Id))
            {
                return;
            }

            CartLineViewModel merge = null;
            // Only parts merge, and only into lines without SaleItemId. Example: part 5 already on
            // the stored sale gets a second, new line on the first add, and the next add raises
            // that new line's Qty by 1 while the stored line stays as it was.
            if (product.Type == "part")
            {
                merge = Cart.FirstOrDefault(l => l.Product.Id == product.Id && !l.SaleItemId.HasValue);
            }

            if (merge != null)
            {
                merge.Qty += 1;
            }
            else
            {
                var line = new CartLineViewModel(product);
                // New lines need their own handler so that later changes they report refresh the
                // totals.
                line.PropertyChanged += (_, __) => RaiseTotalsChanged();
                Cart.Add(line);
            }

            RaiseTotalsChanged();
            // Clearing the text reruns the product search with no text, which empties the result
            // list after each pick.
            SearchText = null;
        }

        private void RemoveFromCart(CartLineViewModel line)
        {
            if (line == null)
            {
                return;
            }

            // Removing a line that is not in the cart changes nothing, but the totals are still
            // announced again.
            Cart.Remove(line);
            RaiseTotalsChanged();
        }

        private void RunCustomerSearch()
        {
            CustomerSearchResults.Clear();
            if (!string.IsNullOrWhiteSpace(CustomerSearchText))
            {
                var matches = _customerService.ListPaginated(_role, 1, 8, CustomerSearchText);
                foreach (var customer in matches)
                {
                    CustomerSearchResults.Add(customer);
                }
            }

            OnPropertyChanged(nameof(CustomerSearchHasNoResults));
        }

        /// <summary>Selects a newly created customer.</summary>
        public void RegisterNewCustomer(Customer customer)
        {
            // Public entry for a customer created elsewhere. It goes through SelectCustomer, so
            // the search box and results are reset just as when a listed result is picked.
            SelectCustomer(customer);
        }

        private void SelectCustomer(Customer customer)
        {
            SelectedCustomer = customer;
            // If the text was set, this reruns the search and empties the results. If it was
            // already null the setter does nothing, so the Clear below is what empties the list.
            CustomerSearchText = null;
            CustomerSearchResults.Clear();
        }

        private void RaiseTotalsChanged()
        {
            // Only notifies. The three values are computed on read, so listeners get fresh figures
            // for the current cart and discount.
            OnPropertyChanged(nameof(Subtotal));
            OnPropertyChanged(nameof(DiscountAmount));
            OnPropertyChanged(nameof(GrandTotal));
        }

        private void Save()
        {
            // Cleared first so a message from an earlier failed attempt does not linger after
            // success or next to a new error.
            ErrorMessage = null;

            // Checked here so an empty cart is reported without calling the service. The service's
            // EmptyCartException is still handled below.
            if (Cart.Count == 0)
            {
                ErrorMessage = "Đơn hàng phải có ít nhất 1 sản phẩm.";
                return;
            }

            // Codes are collected in the fixed order cash, transfer, card, wallet, debt, so
            // ticking debt and transfer gives ["transfer","debt"]. With nothing ticked the list
            // becomes ["cash"]. The order list shows the first code as the main method.
            var methods = new List<string>();
            if (IsCash) methods.Add("cash");
            if (IsTransfer) methods.Add("transfer");
            if (IsCard) methods.Add("card");
            if (IsWallet) methods.Add("wallet");
            if (IsDebt) methods.Add("debt");
            if (methods.Count == 0)
            {
                methods.Add("cash");
            }

            // Parsed exactly as in DiscountAmount, so the saved value matches the discount the
            // user saw.
            var parsedDiscount = decimal.TryParse(DiscountValueText,
                System.Globalization.NumberStyles.Number,
                System.Globalization.CultureInfo.InvariantCulture,
                out var d) ? d : 0m;

            // Existing lines go by SaleItemId with a null ProductId, and new lines go by
            // ProductId. Cost override, warranty and note are sent only for service lines, and
            // IMEI only for phone or service lines; all other lines send null for these fields.
            var request = new SaleRequest
            {
                SellerId = SelectedSeller?.Id,
                CustomerId = SelectedCustomer?.Id,
                PaymentMethods = methods,
                Note = Note,
                DiscountType = string.IsNullOrEmpty(DiscountType) ? null : DiscountType,
                DiscountValue = parsedDiscount,
                Lines = Cart.Select(l => new SaleLineInput
                {
                    SaleItemId = l.SaleItemId,
                    ProductId = l.SaleItemId.HasValue ? null : (long?)l.Product.Id,
                    Qty = l.Qty,
                    SalePrice = l.SalePrice,
                    CostPriceOverride = l.IsService ? l.CostPriceOverride : null,
                    Imei = l.IsPhoneOrService ? l.Imei : null,
                    WarrantyMonths = l.IsService ? l.ParsedWarrantyMonths() : null,
                    Note = l.IsService ? l.Note : null
                }).ToList()
            };

            try
            {
                // Saved is set and RequestClose invoked only after UpdateSale returns without
                // throwing, so a failed update leaves the form open with its message.
                _salesService.UpdateSale(_role, _saleId, request);
                Saved = true;
                RequestClose?.Invoke();
            }
            catch (EmptyCartException ex)
            {
                // These five domain exceptions put their message on the form. Any other exception
                // is not caught here and reaches the caller.
                ErrorMessage = ex.Message;
            }
            catch (ProductMissingException ex)
            {
                ErrorMessage = ex.Message;
            }
            catch (ExceedsStockException ex)
            {
                ErrorMessage = ex.Message;
            }
            catch (SaleAlreadyCancelledException ex)
            {
                ErrorMessage = ex.Message;
            }
            catch (PermissionDeniedException ex)
            {
                ErrorMessage = ex.Message;
            }
        }
    }
}
