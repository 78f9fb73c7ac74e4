/*
 * Dialog for editing the six commission settings. The constructor writes each value into its text
 * box. Save parses every box back into a new settings object and closes with success, and Cancel
 * closes without one. Both directions use the invariant culture, so a value like 0.05 shown on
 * open parses back unchanged on save.
 */
using System.Globalization;
using System.Windows;
using ElteDor.Core.Domain;

namespace ElteDor.App.Views.Reports
{
    public partial class CommissionSettingsWindow : Window
    {
        public CommissionSettings? Result { get; private set; }

        public CommissionSettingsWindow(CommissionSettings current)
        {
            InitializeComponent();
            // Invariant formatting writes no thousands separators and uses '.' as the decimal
            // point, which is the form TryParseDecimal accepts.
            PhoneRateBox.Text = current.PhoneRate.ToString(CultureInfo.InvariantCulture);
            PartThresholdBox.Text = current.PartProfitThreshold.ToString(CultureInfo.InvariantCulture);
            PartRateBox.Text = current.PartRate.ToString(CultureInfo.InvariantCulture);
            ServiceThresholdBox.Text = current.ServiceProfitThreshold.ToString(CultureInfo.InvariantCulture);
            ServiceRateBox.Text = current.ServiceRate.ToString(CultureInfo.InvariantCulture);
            OtherRateBox.Text = current.OtherRate.ToString(CultureInfo.InvariantCulture);
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            if (!TryParseAll(out var settings)) return;
            // Result is assigned before DialogResult, because setting DialogResult closes the
            // window and the caller reads Result only after ShowDialog returns.
            Result = settings;
            DialogResult = true;
        }

        private bool TryParseAll(out CommissionSettings? settings)
        {
            settings = null;
            // The checks short-circuit, so parsing stops at the first invalid box. One shared
            // error message covers every field, and settings stays null on failure.
            if (!TryParseDecimal(PhoneRateBox.Text, out var phoneRate)
                || !TryParseDecimal(PartThresholdBox.Text, out var partThreshold)
                || !TryParseDecimal(PartRateBox.Text, out var partRate)
                || !TryParseDecimal(ServiceThresholdBox.Text, out var serviceThreshold)
                || !TryParseDecimal(ServiceRateBox.Text, out var serviceRate)
                || !TryParseDecimal(OtherRateBox.Text, out var otherRate))
            {
                ErrorText.Text = "Tất cả các mức phải là số không âm.";
                ErrorText.Visibility = Visibility.Visible;
                return false;
            }
            settings = new CommissionSettings
            {
                PhoneRate = phoneRate, PartProfitThreshold = partThreshold, PartRate = partRate,
                ServiceProfitThreshold = serviceThreshold, ServiceRate = serviceRate, OtherRate = otherRate
            };
            return true;
        }

        /// <summary>
        /// Accepts zero but rejects negatives and non-numbers; with invariant culture "0.05" parses
        /// to 0.05, and "0,05" is rejected rather than read with "," as a thousands separator.
        /// </summary>
        private static bool TryParseDecimal(string text, out decimal value) =>
            decimal.TryParse(text, NumberStyles.Number & ~NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out value) && value >= 0;

        /// <summary>
        /// Result stays null on cancel, so the caller has nothing to save.
        /// </summary>
        private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
    }
}
