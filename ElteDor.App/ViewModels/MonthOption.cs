namespace ElteDor.App.ViewModels
{
    /// <summary> Muc trong combobox chon thang. </summary>
    public class MonthOption
    {
        /// <summary>
        /// "yyyy-MM" key passed to queries; Label is display only.
        /// </summary>
        public string Value { get; set; }
        public string Label { get; set; }
    }
}
