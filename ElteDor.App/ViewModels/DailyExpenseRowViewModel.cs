/*
 * Holds one day's row for entering an expense amount: the day number, a dd/MM label, and the raw
 * amount text as typed.
 */
using System;
using System.Globalization;
using ElteDor.App.Common;
using ElteDor.Core.Domain;
using ElteDor.Core.Services;

namespace ElteDor.App.ViewModels
{
    public class DailyExpenseRowViewModel : ObservableObject
    {
        private string _amountText;

        public DailyExpenseRowViewModel(int day, DateTime date)
        {
            Day = day;
            DateLabel = date.ToString("dd/MM", CultureInfo.InvariantCulture);
        }

        public int Day { get; }
        public string DateLabel { get; }

        public string AmountText
        {
            get => _amountText;
            // The text is stored as typed; no parsing happens here.
            set => SetProperty(ref _amountText, value);
        }
    }
}
