/*
 * Loads a report summary from ReportsService for the current filters and turns its chart points
 * into bars scaled against the largest revenue or profit value. Each filter setter reloads when
 * its value changes, except DateFrom and DateTo, which reload only while the range is "custom".
 * The constructor puts a placeholder seller with Id 0 first in the list and runs a first Refresh,
 * so Summary and Chart are filled on creation. DeleteByRange uses the same filters and reloads
 * afterwards.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using ElteDor.App.Common;
using ElteDor.Core.Domain;
using ElteDor.Core.Services;

namespace ElteDor.App.ViewModels;

public class ChartBarViewModel
{
    /// <summary>
    /// Assigned from each chart point in Refresh.
    /// </summary>
    public string Date { get; set; } = null!;
    public decimal Revenue { get; set; }
    public decimal Profit { get; set; }

    /// <summary>Chiều cao (tỷ lệ 0-1) so với điểm cao nhất trong dải -> cột thật, quy đổi sang pixel ở XAML.</summary>
    public double RevenueHeightRatio { get; set; }
    /// <summary>
    /// A negative profit gives a negative ratio, because the maximum is taken over both revenue and
    /// profit.
    /// </summary>
    public double ProfitHeightRatio { get; set; }
}

public class ReportsViewModel : ObservableObject
{
    private readonly ReportsService _reportsService;
    private readonly string _role;

    private string _dateRange = "month";
    private string? _dateFrom;
    private string? _dateTo;
    private string _type = "";
    private string _payment = "";
    private Seller? _selectedSeller;
    private ReportSummary _summary = new();
    private string? _errorMessage;

    public ReportsViewModel(ReportsService reportsService, List<Seller> sellers, string role)
    {
        _reportsService = reportsService;
        _role = role;

        // Lựa chọn "Tất cả người bán" (Id = 0) đứng đầu, sau đó là toàn bộ người bán.
        Sellers = new List<Seller> { new Seller { Id = 0, Name = "Tất cả người bán" } };
        Sellers.AddRange(sellers);
        // Starts on the placeholder, so the first query has no seller filter.
        _selectedSeller = Sellers[0];

        RefreshCommand = new RelayCommand(Refresh);
        DeleteByRangeCommand = new RelayCommand(DeleteByRange);

        // Refresh catches nothing, so an exception from the first query leaves the constructor.
        Refresh();
    }

    public List<Seller> Sellers { get; }
    public ObservableCollection<ChartBarViewModel> Chart { get; } = new();

    /// <summary>
    /// IsCustomRange depends on DateRange, so it is raised before the reload.
    /// </summary>
    public string DateRange { get => _dateRange; set { if (SetProperty(ref _dateRange, value)) { OnPropertyChanged(nameof(IsCustomRange)); Refresh(); } } }
    public bool IsCustomRange => DateRange == "custom";
    /// <summary>
    /// Dates are stored even outside the custom range, and BuildFilters always passes them on.
    /// </summary>
    public string? DateFrom { get => _dateFrom; set { if (SetProperty(ref _dateFrom, value) && IsCustomRange) Refresh(); } }
    public string? DateTo { get => _dateTo; set { if (SetProperty(ref _dateTo, value) && IsCustomRange) Refresh(); } }
    public string Type { get => _type; set { if (SetProperty(ref _type, value)) Refresh(); } }
    public string Payment { get => _payment; set { if (SetProperty(ref _payment, value)) Refresh(); } }
    public Seller? SelectedSeller { get => _selectedSeller; set { if (SetProperty(ref _selectedSeller, value)) Refresh(); } }

    /// <summary>
    /// The three per-type stats are read from Summary, so they are raised together with it.
    /// </summary>
    public ReportSummary Summary { get => _summary; private set { if (SetProperty(ref _summary, value)) { OnPropertyChanged(nameof(PhoneStats)); OnPropertyChanged(nameof(PartStats)); OnPropertyChanged(nameof(ServiceStats)); } } }
    /// <summary>
    /// A type missing from QtyByType yields a new, empty stats object instead of null.
    /// </summary>
    public ProductTypeStats PhoneStats => Summary.QtyByType.TryGetValue("phone", out var v) ? v : new ProductTypeStats();
    public ProductTypeStats PartStats => Summary.QtyByType.TryGetValue("part", out var v) ? v : new ProductTypeStats();
    public ProductTypeStats ServiceStats => Summary.QtyByType.TryGetValue("service", out var v) ? v : new ProductTypeStats();

    public string? ErrorMessage { get => _errorMessage; set => SetProperty(ref _errorMessage, value); }

    public RelayCommand RefreshCommand { get; }
    public RelayCommand DeleteByRangeCommand { get; }

    /// <summary>
    /// Empty Type or Payment strings become null, which means no filter.
    /// </summary>
    private ReportFilters BuildFilters() => new()
    {
        DateRange = DateRange,
        DateFrom = DateFrom,
        DateTo = DateTo,
        Type = string.IsNullOrEmpty(Type) ? null : Type,
        Payment = string.IsNullOrEmpty(Payment) ? null : Payment,
        // Id = 0 là lựa chọn "tất cả" -> không lọc theo người bán.
        SellerId = SelectedSeller is { Id: > 0 } ? SelectedSeller.Id : (long?)null
    };

    public void Refresh()
    {
        Summary = _reportsService.Query(_role, BuildFilters());
        Chart.Clear();
        // Tỷ lệ chiều cao so với điểm cao nhất; quy đổi sang pixel ở XAML.
        decimal maxValue = Summary.Chart.Count > 0 ? Summary.Chart.Max(p => Math.Max(p.Revenue, p.Profit)) : 0;
        foreach (var point in Summary.Chart)
        {
            Chart.Add(new ChartBarViewModel
            {
                Date = point.Date,
                Revenue = point.Revenue,
                Profit = point.Profit,
                RevenueHeightRatio = maxValue > 0 ? (double)(point.Revenue / maxValue) : 0,
                ProfitHeightRatio = maxValue > 0 ? (double)(point.Profit / maxValue) : 0
            });
        }
    }

    private void DeleteByRange()
    {
        ErrorMessage = null;
        try
        {
            // Only an ArgumentException is caught and shown. In that case Refresh is skipped, so
            // the displayed report is left unchanged.
            _reportsService.DeleteByRange(_role, BuildFilters());
            Refresh();
        }
        catch (ArgumentException e)
        {
            ErrorMessage = e.Message;
        }
    }
}
