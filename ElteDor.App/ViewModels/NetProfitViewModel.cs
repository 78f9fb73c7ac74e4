using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using ElteDor.App.Common;
using ElteDor.Core.Domain;
using ElteDor.Core.Services;

namespace ElteDor.App.ViewModels
{
    /// <summary>
    /// Tính lợi nhuận ròng tháng = lợi nhuận gộp − (chi phí theo THÁNG cố định +
    /// chi phí vận hành NHẬP THEO NGÀY của tháng đó).
    /// Phần chi phí vận hành/ngày hiển thị đủ 28/29/30/31 ô
    /// (một ô mỗi ngày của tháng đang chọn). Ô để trống ⇒ lưu 0.
    /// </summary>
    public class NetProfitViewModel : ObservableObject
    {
        private readonly NetProfitService _netProfitService;
        private readonly string _role;

        /// <summary>
        /// Month is always held as an invariant "yyyy-MM" string, because BuildDailyExpenseRows
        /// parses it back with exactly that format and the service is queried with it.
        /// </summary>
        private string _month = DateTime.Now.ToString("yyyy-MM", CultureInfo.InvariantCulture);
        private decimal _grossProfit;
        private string _rentText;
        private string _electricityText;
        private string _waterText;
        private string _internetText;
        private string _staffText;
        private string _marketingText;
        private string _otherText;
        private string _successMessage;

        public NetProfitViewModel(NetProfitService netProfitService, string role)
        {
            _netProfitService = netProfitService;
            _role = role;

            SaveCommand = new RelayCommand(Save);
            DailyExpenseRows = new ObservableCollection<DailyExpenseRowViewModel>();

            // 24 tháng gần nhất (bao gồm tháng hiện tại) để chọn tháng tính lợi nhuận ròng linh hoạt.
            var today = DateTime.Today;
            // Index 0 is the current month and 23 is the oldest, so the list runs newest first;
            // the Value strings use the same "yyyy-MM" format as Month so a combobox selection
            // matches.
            MonthOptions = Enumerable.Range(0, 24)
                .Select(i => today.AddMonths(-i))
                .Select(d => new MonthOption
                {
                    Value = d.ToString("yyyy-MM", CultureInfo.InvariantCulture),
                    Label = $"Tháng {d:MM/yyyy}",
                })
                .ToList();

            // Loading in the constructor fills gross profit, fixed costs and the daily rows for
            // the current month before the screen binds.
            Load();
        }

        /// <summary>Danh sách tháng khả dụng cho combobox chọn tháng tính lợi nhuận.</summary>
        public List<MonthOption> MonthOptions { get; }

        public string Month
        {
            get => _month;
            set
            {
                // Load runs only when the month really changes, so reselecting the same month
                // keeps unsaved typed values.
                if (SetProperty(ref _month, value))
                {
                    Load();
                }
            }
        }

        /// <summary>Lợi nhuận gộp của tháng đang chọn — chỉ đọc, không tính đè.</summary>
        public decimal GrossProfit
        {
            get => _grossProfit;
            private set
            {
                SetProperty(ref _grossProfit, value);
                // NetProfit is computed from GrossProfit, so it has to be raised by hand;
                // SetProperty only raises GrossProfit.
                OnPropertyChanged(nameof(NetProfit));
            }
        }

        public string RentText
        {
            get => _rentText;
            // Each fixed-cost setter also raises NetProfit and TotalExpenses, because both are
            // computed and would otherwise stay stale on screen.
            set { SetProperty(ref _rentText, value); OnPropertyChanged(nameof(NetProfit)); OnPropertyChanged(nameof(TotalExpenses)); }
        }
        public string ElectricityText
        {
            get => _electricityText;
            set { SetProperty(ref _electricityText, value); OnPropertyChanged(nameof(NetProfit)); OnPropertyChanged(nameof(TotalExpenses)); }
        }
        public string WaterText
        {
            get => _waterText;
            set { SetProperty(ref _waterText, value); OnPropertyChanged(nameof(NetProfit)); OnPropertyChanged(nameof(TotalExpenses)); }
        }
        public string InternetText
        {
            get => _internetText;
            set { SetProperty(ref _internetText, value); OnPropertyChanged(nameof(NetProfit)); OnPropertyChanged(nameof(TotalExpenses)); }
        }
        public string StaffText
        {
            get => _staffText;
            set { SetProperty(ref _staffText, value); OnPropertyChanged(nameof(NetProfit)); OnPropertyChanged(nameof(TotalExpenses)); }
        }
        public string MarketingText
        {
            get => _marketingText;
            set { SetProperty(ref _marketingText, value); OnPropertyChanged(nameof(NetProfit)); OnPropertyChanged(nameof(TotalExpenses)); }
        }
        public string OtherText
        {
            get => _otherText;
            set { SetProperty(ref _otherText, value); OnPropertyChanged(nameof(NetProfit)); OnPropertyChanged(nameof(TotalExpenses)); }
        }

        /// <summary>
        /// 28–31 ô chi phí vận hành, một ô mỗi ngày của tháng đang chọn.
        /// </summary>
        public ObservableCollection<DailyExpenseRowViewModel> DailyExpenseRows { get; }

        /// <summary>Tổng chi phí ngày — tự tính từ
        /// DailyExpenseRows, chỉ đọc.</summary>
        public decimal DailyExpensesTotal =>
            DailyExpenseRows.Sum(r => ParseDecimal(r.AmountText));

        /// <summary>
        /// Text that fails to parse, or is null or empty, counts as 0, so a half-typed field never
        /// throws; for example "1,500.5" parses to 1500.5 under the invariant culture.
        /// </summary>
        public decimal FixedExpensesTotal =>
            ParseDecimal(RentText)
            + ParseDecimal(ElectricityText)
            + ParseDecimal(WaterText)
            + ParseDecimal(InternetText)
            + ParseDecimal(StaffText)
            + ParseDecimal(MarketingText)
            + ParseDecimal(OtherText);

        /// <summary>Chi phí cố định tháng + tổng chi phí ngày — dùng chung cho cả
        /// cột chi phí trên màn hình và phép trừ lợi nhuận ròng.</summary>
        public decimal TotalExpenses => FixedExpensesTotal + DailyExpensesTotal;

        /// <summary>
        /// For example, gross 10,000,000 minus fixed 3,000,000 minus daily 500,000 gives 6,500,000;
        /// the result can go negative.
        /// </summary>
        public decimal NetProfit => GrossProfit - TotalExpenses;

        public string SuccessMessage
        {
            get => _successMessage;
            set => SetProperty(ref _successMessage, value);
        }

        public RelayCommand SaveCommand { get; }

        private void Load()
        {
            SuccessMessage = null;

            // Gross profit is read before the expense fields are set, so the NetProfit
            // notifications raised by those setters already use the new month's gross figure.
            GrossProfit = _netProfitService.GetGrossProfitForMonth(_role, Month);

            MonthlyExpenses expenses = _netProfitService.GetExpenses(_role, Month);
            RentText = expenses.Rent.ToString(CultureInfo.InvariantCulture);
            ElectricityText = expenses.Electricity.ToString(CultureInfo.InvariantCulture);
            WaterText = expenses.Water.ToString(CultureInfo.InvariantCulture);
            InternetText = expenses.Internet.ToString(CultureInfo.InvariantCulture);
            StaffText = expenses.Staff.ToString(CultureInfo.InvariantCulture);
            MarketingText = expenses.Marketing.ToString(CultureInfo.InvariantCulture);
            OtherText = expenses.Other.ToString(CultureInfo.InvariantCulture);

            BuildDailyExpenseRows(_netProfitService.GetDailyExpenses(_role, Month));
        }

        /// <summary>
        /// Nạp lại 28–31 ô chi phí vận hành cho tháng đang chọn: một ô mỗi ngày
        /// trong tháng, điền sẵn chi phí đã lưu trước đó (nếu có), ngày nào chưa
        /// nhập thì để trống. Mỗi lần nạp lại, mọi ô cũ đều bị tháo đăng ký
        /// thông báo đổi giá trị trước khi dựng các ô mới, tránh rò/gắn đè.
        /// </summary>
        private void BuildDailyExpenseRows(Dictionary<int, decimal> existing)
        {
            foreach (var row in DailyExpenseRows)
            {
                // Handlers are detached before Clear, so the discarded rows keep no reference back
                // to this view model and cannot raise totals again.
                row.PropertyChanged -= DailyRow_PropertyChanged;
            }

            DailyExpenseRows.Clear();

            var monthStart = DateTime.ParseExact(Month, "yyyy-MM", CultureInfo.InvariantCulture);
            // This gives 28 to 31 rows; for example "2024-02" yields 29.
            int daysInMonth = DateTime.DaysInMonth(monthStart.Year, monthStart.Month);

            for (int day = 1; day <= daysInMonth; day++)
            {
                // A day with no saved value, or with a saved 0, shows as an empty cell; a blank
                // cell parses back to 0 when saved.
                decimal amount = existing.TryGetValue(day, out var a) ? a : 0m;
                var row = new DailyExpenseRowViewModel(day, new DateTime(monthStart.Year, monthStart.Month, day))
                {
                    AmountText = amount == 0m ? "" : amount.ToString(CultureInfo.InvariantCulture),
                };
                // Subscribing after AmountText is set in the initializer means building the rows
                // raises no events; the single RaiseDailyTotalsChanged call below covers the whole
                // rebuild.
                row.PropertyChanged += DailyRow_PropertyChanged;
                DailyExpenseRows.Add(row);
            }

            RaiseDailyTotalsChanged();
        }

        /// <summary>Mỗi lần gõ một ô chi phí ngày: tính lại cả ba số tổng liên quan.</summary>
        private void DailyRow_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            RaiseDailyTotalsChanged();
        }

        private void RaiseDailyTotalsChanged()
        {
            OnPropertyChanged(nameof(DailyExpensesTotal));
            OnPropertyChanged(nameof(TotalExpenses));
            OnPropertyChanged(nameof(NetProfit));
        }

        private void Save()
        {
            // Fixed costs are saved before the daily values, and each cell is parsed again, so
            // invalid text is stored as 0.
            _netProfitService.SaveExpenses(_role, new MonthlyExpenses
            {
                Month = Month,
                Rent = ParseDecimal(RentText),
                Electricity = ParseDecimal(ElectricityText),
                Water = ParseDecimal(WaterText),
                Internet = ParseDecimal(InternetText),
                Staff = ParseDecimal(StaffText),
                Marketing = ParseDecimal(MarketingText),
                Other = ParseDecimal(OtherText),
            });

            // Every day of the month is written, zeros included, so the service receives the full
            // set of days rather than only the changed ones.
            var dailyValues = DailyExpenseRows.ToDictionary(r => r.Day, r => ParseDecimal(r.AmountText));
            _netProfitService.SaveDailyExpenses(_role, Month, dailyValues);

            SuccessMessage = "Đã lưu chi phí vận hành.";
        }

        /// <summary>
        /// NumberStyles.Number with the invariant culture accepts a leading sign, thousands commas
        /// and a "." decimal point; a "," decimal separator does not give the intended value.
        /// </summary>
        private static decimal ParseDecimal(string text) =>
            decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out var v) ? v : 0m;
    }
}
