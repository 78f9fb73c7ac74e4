/*
 * Backs the stock-in form, which either creates a new phone, part or service product or adds
 * quantity to an existing part chosen through a name search. SelectedType drives the computed
 * flags IsPhone, IsPart and IsService, which decide which fields the view shows and which ones
 * Submit copies into the new Product. Submit sends new items to CreateFromStockIn and
 * existing-part top-ups to AddStockToExistingPart, and turns ArgumentExceptions into ErrorMessage.
 * The computed properties have no backing fields, so the setters they depend on raise their change
 * notifications by hand.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using ElteDor.App.Common;
using ElteDor.Core.Domain;
using ElteDor.Core.Services;

namespace ElteDor.App.ViewModels
{
    public class StockInViewModel : ObservableObject
    {
        private readonly ProductService _productService;

        /// <summary>
        /// These initial values are the form's starting state; ResetForm restores the same values
        /// for every field except _selectedType.
        /// </summary>
        private string _selectedType = "phone";
        private string? _sku;
        private string? _name;
        private string? _imei;
        private string? _capacity;
        private string? _color;
        private string _conditionStatus = "new";
        private string? _modelGeneration;
        private Supplier? _selectedSupplier;
        private string? _specNote;
        private string? _costPriceText;
        private string? _salePriceText;
        private string _quantityText = "1";
        private string _serviceKind = "dich_vu";
        private string? _errorMessage;
        private string? _successMessage;

        // --- Thêm số lượng vào linh kiện đã có ---
        private string? _partSearchText;
        /// <summary>
        /// While this is set and the type is part, Submit takes the add-stock path instead of
        /// creating a product.
        /// </summary>
        private Product? _selectedExistingPart;

        public StockInViewModel(ProductService productService, List<Supplier> suppliers)
        {
            _productService = productService;
            Suppliers = suppliers;

            PartSearchResults = new ObservableCollection<Product>();

            SubmitCommand = new RelayCommand(Submit);
            // Both messages are cleared here because ResetForm itself clears only ErrorMessage,
            // through SelectExistingPart.
            ClearCommand = new RelayCommand(() =>
            {
                ErrorMessage = null;
                SuccessMessage = null;
                ResetForm();
            });
            // The parameter is cast with as, so a parameter that is not a Product clears the
            // selection instead of throwing.
            SelectExistingPartCommand = new RelayCommand(p => SelectExistingPart(p as Product));
            ClearExistingPartCommand = new RelayCommand(() => SelectExistingPart(null));
        }

        public List<Supplier> Suppliers { get; }

        public string SelectedType
        {
            get => _selectedType;
            set
            {
                // The dependent flags are announced only when the type actually changed.
                if (SetProperty(ref _selectedType, value))
                {
                    OnPropertyChanged(nameof(IsPhone));
                    OnPropertyChanged(nameof(IsPart));
                    OnPropertyChanged(nameof(IsService));
                    OnPropertyChanged(nameof(CodePlaceholder));
                    OnPropertyChanged(nameof(ShowPartSearch));
                    // Đổi loại sản phẩm là bỏ linh kiện đã chọn ở chế độ tìm (nếu có) — hai chế độ
                    // này dùng chung vị trí form nhưng loại sản phẩm phải khớp với linh kiện đã chọn.
                    if (!IsPart) SelectExistingPart(null);
                }
            }
        }

        public bool IsPhone => SelectedType == "phone";
        public bool IsPart => SelectedType == "part";
        public bool IsService => SelectedType == "service";

        /// <summary>
        /// This is a sample code for the SKU box: services use the DV form, and phones and parts
        /// use the SP form.
        /// </summary>
        public string CodePlaceholder => IsService ? "DV000123" : "SP000123";

        public string? Sku { get => _sku; set => SetProperty(ref _sku, value); }

        public string? Name { get => _name; set => SetProperty(ref _name, value); }

        public string? Imei { get => _imei; set => SetProperty(ref _imei, value); }

        public string? Capacity { get => _capacity; set => SetProperty(ref _capacity, value); }

        public string? Color { get => _color; set => SetProperty(ref _color, value); }

        public string ConditionStatus { get => _conditionStatus; set => SetProperty(ref _conditionStatus, value); }

        public string? ModelGeneration { get => _modelGeneration; set => SetProperty(ref _modelGeneration, value); }

        public Supplier? SelectedSupplier { get => _selectedSupplier; set => SetProperty(ref _selectedSupplier, value); }

        public string? SpecNote { get => _specNote; set => SetProperty(ref _specNote, value); }

        public string? CostPriceText { get => _costPriceText; set => SetProperty(ref _costPriceText, value); }

        public string? SalePriceText { get => _salePriceText; set => SetProperty(ref _salePriceText, value); }

        public string QuantityText { get => _quantityText; set => SetProperty(ref _quantityText, value); }

        public string ServiceKind { get => _serviceKind; set => SetProperty(ref _serviceKind, value); }

        public string? ErrorMessage { get => _errorMessage; set => SetProperty(ref _errorMessage, value); }

        public string? SuccessMessage { get => _successMessage; set => SetProperty(ref _successMessage, value); }

        public string? PartSearchText
        {
            get => _partSearchText;
            set
            {
                // Each real text change starts a new search immediately, with no delay or minimum
                // length.
                if (SetProperty(ref _partSearchText, value))
                    RunPartSearch();
            }
        }

        public ObservableCollection<Product> PartSearchResults { get; }

        /// <summary>
        /// True only when there is search text, the last search found nothing and no part is
        /// selected, for example after typing a name that has no match.
        /// </summary>
        public bool PartSearchHasNoResults =>
            !string.IsNullOrWhiteSpace(PartSearchText) && PartSearchResults.Count == 0 && SelectedExistingPart == null;

        public Product? SelectedExistingPart
        {
            get => _selectedExistingPart;
            // The setter is private, so selection changes go through SelectExistingPart, which
            // also resets the search state.
            private set
            {
                if (SetProperty(ref _selectedExistingPart, value))
                {
                    OnPropertyChanged(nameof(HasSelectedExistingPart));
                    OnPropertyChanged(nameof(ExistingPartInfoLabel));
                    OnPropertyChanged(nameof(PartSearchHasNoResults));
                    OnPropertyChanged(nameof(ShowPartSearch));
                }
            }
        }

        public bool HasSelectedExistingPart => SelectedExistingPart != null;

        /// <summary>
        /// Đang ở loại linh kiện và chưa chọn linh kiện sẵn trong kho — lúc đó giao diện hiện phần
        /// tìm linh kiện có sẵn để nhập thêm. Khi đã chọn, phần tạo mới (tên, thông số kỹ thuật, giá)
        /// bị ẩn, để intent "tạo mới" và "nhập thêm" không bị pha lẫn dẫn đến dễ nhầm lẫn.
        /// </summary>
        public bool ShowPartSearch => IsPart && !HasSelectedExistingPart;

        /// <summary>
        /// The quantity shown comes from the Product object the search returned, as it stood at
        /// that search.
        /// </summary>
        public string? ExistingPartInfoLabel => SelectedExistingPart == null
            ? null
            : $"Đang nhập thêm cho: {SelectedExistingPart.Name} (mã {SelectedExistingPart.Sku} — tồn hiện tại: {SelectedExistingPart.Quantity})";

        public RelayCommand SubmitCommand { get; }

        public RelayCommand ClearCommand { get; }

        public RelayCommand SelectExistingPartCommand { get; }

        public RelayCommand ClearExistingPartCommand { get; }

        /// <summary>
        /// At most 20 matches are requested. PartSearchHasNoResults depends on the result count, so
        /// it is raised here by hand after the collection changes.
        /// </summary>
        private void RunPartSearch()
        {
            PartSearchResults.Clear();
            foreach (var match in _productService.SearchPartsByName(PartSearchText, 20))
                PartSearchResults.Add(match);
            OnPropertyChanged(nameof(PartSearchHasNoResults));
        }

        /// <summary>
        /// Setting PartSearchText to null fires RunPartSearch with a null text, and the Clear that
        /// follows empties whatever that search returned, so the list ends up empty. Clearing
        /// ErrorMessage drops any error left from the other mode.
        /// </summary>
        private void SelectExistingPart(Product? product)
        {
            SelectedExistingPart = product;
            PartSearchText = null;
            PartSearchResults.Clear();
            ErrorMessage = null;
        }

        private void Submit()
        {
            ErrorMessage = null;
            SuccessMessage = null;

            // With a part selected, the creation fields are hidden and not validated; only the
            // quantity is used.
            if (IsPart && HasSelectedExistingPart)
            {
                SubmitAddStockToExistingPart();
                return;
            }

            if (string.IsNullOrWhiteSpace(Name))
            {
                ErrorMessage = "Vui lòng nhập tên sản phẩm.";
                return;
            }

            // A blank or unparseable price becomes null, and a quantity that fails to parse
            // defaults to 1.
            var costPrice = ParseDecimalOrNull(CostPriceText);
            var salePrice = ParseDecimalOrNull(SalePriceText);
            var quantity = int.TryParse(QuantityText, NumberStyles.Integer, CultureInfo.InvariantCulture, out var q)
                ? q
                : 1;

            // Only the fields that belong to the chosen type are kept: phone details and supplier
            // for phones, SpecNote for parts and services, and ServiceKind for services. Quantity
            // is always 1 for phones and services. For parts it is clamped to at least 1, so "0"
            // or "-3" gives 1, and "abc" gives 1 through the parse default.
            var product = new Product
            {
                Type = SelectedType,
                Sku = string.IsNullOrWhiteSpace(Sku) ? null : Sku!.Trim(),
                Name = Name!.Trim(),
                Capacity = IsPhone ? Capacity : null,
                Color = IsPhone ? Color : null,
                ConditionStatus = IsPhone ? ConditionStatus : null,
                Imei = IsPhone ? Imei : null,
                ModelGeneration = IsPhone ? ModelGeneration : null,
                SupplierId = IsPhone ? SelectedSupplier?.Id : null,
                SpecNote = !IsPhone ? SpecNote : null,
                CostPrice = costPrice,
                SalePrice = salePrice,
                Quantity = IsPart ? (quantity < 1 ? 1 : quantity) : 1,
                ServiceKind = IsService ? ServiceKind : null
            };

            try
            {
                var result = _productService.CreateFromStockIn(product);

                // Overwritten selects a separate message for a phone that replaced an existing one
                // with the same IMEI.
                SuccessMessage = result.Overwritten
                    ? $"Đã ghi đè máy trùng IMEI \"{result.Product.Name}\" (mã {result.Product.Sku})."
                    : $"Đã nhập \"{result.Product.Name}\" (mã {result.Product.Sku}).";

                // The form is reset only on success, so after a caught exception the entered
                // values remain for correction. ResetForm clears ErrorMessage but not
                // SuccessMessage, so the message just set survives.
                ResetForm();
            }
            catch (DuplicateProductNameException ex)
            {
                ErrorMessage = ex.Message;
            }
            catch (System.ArgumentException ex)
            {
                ErrorMessage = ex.Message;
            }
        }

        private void SubmitAddStockToExistingPart()
        {
            // Unlike the create path, an unparseable quantity becomes 0 and no clamping is
            // applied. The value goes to the service as it stands, and an ArgumentException thrown
            // there is shown as the error.
            int quantity = int.TryParse(QuantityText, NumberStyles.Integer, CultureInfo.InvariantCulture, out var q) ? q : 0;

            try
            {
                var result = _productService.AddStockToExistingPart(SelectedExistingPart!.Id, quantity);
                SuccessMessage = $"Đã nhập thêm {quantity} \"{result.Product.Name}\" (mã {result.Product.Sku}) — tồn mới {result.Product.Quantity}.";
                // After a top-up the selection and quantity are reset, but the creation fields are
                // left as they were.
                SelectExistingPart(null);
                QuantityText = "1";
            }
            catch (System.ArgumentException ex)
            {
                ErrorMessage = ex.Message;
            }
        }

        private void ResetForm()
        {
            // SelectExistingPart(null) also clears the search state and ErrorMessage. SelectedType
            // is not touched, so the user stays on the same product type.
            SelectExistingPart(null);
            Sku = null;
            Name = null;
            Imei = null;
            Capacity = null;
            Color = null;
            ConditionStatus = "new";
            ModelGeneration = null;
            SelectedSupplier = null;
            SpecNote = null;
            CostPriceText = null;
            SalePriceText = null;
            QuantityText = "1";
            ServiceKind = "dich_vu";
        }

        private static decimal? ParseDecimalOrNull(string? text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return null;
            }

            // Parsing uses the invariant culture with NumberStyles.Number, so "1,500,000" becomes
            // 1500000 and "12.5" becomes 12.5, while text such as "12abc" gives null.
            return decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out var v) ? v : null;
        }
    }
}
