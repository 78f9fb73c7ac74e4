/*
 * Shows per-seller commission rows for a selected month and lets the user edit the commission
 * settings and each seller's base salary. Every change (picking a month, saving settings or saving
 * a base salary) goes through CommissionService and then through Load. Load rebuilds all rows from
 * the service and re-announces GrandTotal. Each row keeps a reference to the parent so its save
 * command can route through it.
 */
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
    public class CommissionRowViewModel : ObservableObject
    {
        private readonly CommissionViewModel _parent;
        private string _baseSalaryText;

        public CommissionRowViewModel(CommissionRow row, CommissionViewModel parent)
        {
            Row = row;
            _parent = parent;
            // Invariant culture keeps the text in the same form that SaveBaseSalaryCommand parses
            // back.
            _baseSalaryText = row.BaseSalary.ToString(CultureInfo.InvariantCulture);
        }

        public CommissionRow Row { get; }

        public string BaseSalaryText
        {
            get => _baseSalaryText;
            set => SetProperty(ref _baseSalaryText, value);
        }

        /// <summary>
        /// The text is parsed with invariant culture and NumberStyles.Number, so "1,500,000" gives
        /// 1500000. Text that does not parse saves nothing and shows no message.
        /// </summary>
        public RelayCommand SaveBaseSalaryCommand => new RelayCommand(() =>
        {
            if (decimal.TryParse(BaseSalaryText, NumberStyles.Number, CultureInfo.InvariantCulture, out var v))
            {
                _parent.SaveBaseSalary(Row.SellerId, v);
            }
        });
    }

    public class CommissionViewModel : ObservableObject
    {
        private readonly CommissionService _commissionService;
        private readonly string _role;
        /// <summary>
        /// Defaults to the current month in the same yyyy-MM form as MonthOption.Value, so it
        /// matches the first entry of MonthOptions.
        /// </summary>
        private string _month = DateTime.Now.ToString("yyyy-MM", CultureInfo.InvariantCulture);

        public CommissionViewModel(CommissionService commissionService, string role)
        {
            _commissionService = commissionService;
            _role = role;
            Rows = new ObservableCollection<CommissionRowViewModel>();
            var today = DateTime.Today;
            // Builds twenty-four options, newest first: i = 0 is the current month and i = 23 is
            // the month 23 months earlier.
            MonthOptions = Enumerable.Range(0, 24)
                .Select(i => today.AddMonths(-i))
                .Select(d => new MonthOption
                {
                    Value = d.ToString("yyyy-MM", CultureInfo.InvariantCulture),
                    Label = $"Tháng {d:MM/yyyy}"
                }).ToList();
            Load();
        }

        public List<MonthOption> MonthOptions { get; }
        public ObservableCollection<CommissionRowViewModel> Rows { get; }

        public string Month
        {
            get => _month;
            set
            {
                if (SetProperty(ref _month, value)) Load();
            }
        }

        public decimal GrandTotal => Rows.Sum(r => r.Row.Total);

        public CommissionSettings GetSettings() => _commissionService.GetSettings();

        public void SaveSettings(CommissionSettings settings)
        {
            _commissionService.SetSettings(_role, settings);
            Load();
        }

        public void SaveBaseSalary(long sellerId, decimal amount)
        {
            _commissionService.SetSellerBaseSalary(_role, sellerId, amount);
            Load();
        }

        /// <summary>
        /// Every row view model is recreated here, so unsaved BaseSalaryText edits in other rows
        /// are dropped after any save.
        /// </summary>
        public void Load()
        {
            Rows.Clear();
            foreach (var r in _commissionService.QueryByMonth(_role, Month))
                Rows.Add(new CommissionRowViewModel(r, this));
            OnPropertyChanged(nameof(GrandTotal));
        }
    }
}
