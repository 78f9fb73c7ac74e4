/*
 * Holds one editable point-of-sale cart line for a product. Price, quantity, IMEI, cost, warranty
 * text and note start from the product or from defaults, and are then edited through bindable
 * properties. Changes to quantity, sale price and cost raise notifications for the derived
 * LineTotal and IsBelowCost, so bound totals and warnings refresh.
 */
using ElteDor.App.Common;
using ElteDor.Core.Domain;

namespace ElteDor.App.ViewModels
{
    /// <summary> 1 dong gio hang tren ban POS. </summary>
    public class CartLineViewModel : ObservableObject
    {
        private decimal _salePrice;
        private string _imei;
        private decimal? _costPriceOverride;
        private string _warrantyMonthsText;
        private string _note;
        /// <summary>
        /// A new line starts at quantity 1, so LineTotal equals the sale price until the quantity
        /// is changed.
        /// </summary>
        private int _qty = 1;

        public CartLineViewModel(Product product)
        {
            Product = product;
            // A product with no sale price starts at 0. Cost and IMEI are held in this line's own
            // fields, so editing them here does not change the Product object.
            SalePrice = product.SalePrice.GetValueOrDefault();
            CostPriceOverride = product.CostPrice;
            // Service lines never take an IMEI from the product.
            Imei = product.Type == "service" ? null : product.Imei;
        }

        public Product Product { get; }

        public long? SaleItemId { get; set; }

        public string Name => Product.Name;
        /// <summary>
        /// Phones show the product's own IMEI, not this line's editable Imei; every other type
        /// shows its spec note.
        /// </summary>
        public string Meta => Product.Type == "phone"
            ? Product.Imei
            : Product.SpecNote;
        public bool IsPart => Product.Type == "part";
        public bool IsService => Product.Type == "service";
        public bool IsPhoneOrService => Product.Type == "phone" || Product.Type == "service";

        public string WarrantyMonthsText
        {
            get => _warrantyMonthsText;
            set => SetProperty(ref _warrantyMonthsText, value);
        }

        public string Note
        {
            get => _note;
            set => SetProperty(ref _note, value);
        }

        public int Qty
        {
            get => _qty;
            set
            {
                if (SetProperty(ref _qty, value))
                    OnPropertyChanged(nameof(LineTotal));
            }
        }

        public decimal SalePrice
        {
            get => _salePrice;
            set
            {
                if (SetProperty(ref _salePrice, value))
                {
                    OnPropertyChanged(nameof(LineTotal));
                    OnPropertyChanged(nameof(IsBelowCost));
                }
            }
        }

        public string Imei
        {
            get => _imei;
            set => SetProperty(ref _imei, value);
        }

        public decimal? CostPriceOverride
        {
            get => _costPriceOverride;
            set
            {
                if (SetProperty(ref _costPriceOverride, value))
                    OnPropertyChanged(nameof(IsBelowCost));
            }
        }

        /// <summary>
        /// Example: Qty 2 at SalePrice 150000 gives 300000.
        /// </summary>
        public decimal LineTotal => Qty * SalePrice;

        public int? ParsedWarrantyMonths()
        {
            // Blank or non-integer text gives null, and a negative number is clamped to 0, so " 12
            // " gives 12 and "-3" gives 0.
            if (string.IsNullOrWhiteSpace(WarrantyMonthsText)) return null;
            if (!int.TryParse(WarrantyMonthsText.Trim(), out var n)) return null;
            return System.Math.Max(0, n);
        }

        /// <summary> Ban duoi gia von (IMEI) / duoi gia mua (hang khong IMEI) - khong chan. </summary>
        public bool IsBelowCost => CostPriceOverride.HasValue && SalePrice > 0 && SalePrice < CostPriceOverride.Value;
    }
}
