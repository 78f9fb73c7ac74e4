namespace ElteDor.Core.Domain
{
    // Một dòng dữ liệu quản lý các chi phí phát sinh hàng tháng
    public class MonthlyExpenses
    {
        public string Month { get; set; }
        public decimal Rent { get; set; }
        public decimal Electricity { get; set; }
        public decimal Water { get; set; }
        public decimal Internet { get; set; }
        public decimal Staff { get; set; }
        public decimal Marketing { get; set; }
        public decimal Other { get; set; }
        /// <summary>
        /// Worked out from the seven categories on every read and never stored.
        /// </summary>
        public decimal Total { get { return Rent + Electricity + Water + Internet + Staff + Marketing + Other; } }
    }
}
