namespace ElteDor.Core.Domain
{
    // Hàng tổng hợp hoa hồng theo nhân viên trong kỳ lọc báo cáo.
    public class CommissionRow
    {
        /// <summary>
        /// Commission totals for one seller over the filtered report period.
        /// </summary>
        public long SellerId { get; set; }
        public string SellerName { get; set; }

        public int PhoneCount { get; set; }
        public decimal PhoneCommission { get; set; }
        public int PartCount { get; set; }
        public decimal PartCommission { get; set; }
        public int ServiceCount { get; set; }
        public decimal ServiceCommission { get; set; }
        public int OtherCount { get; set; }
        public decimal OtherCommission { get; set; }
        public decimal Total { get; set; }

        // Lương cơ bản — cộng thêm vào Total ở TotalWithSalary.
        public decimal BaseSalary { get; set; }

        /// <summary>
        /// Computed each time it is read, never stored; for example 500000 in commission plus a
        /// 6000000 base salary gives 6500000.
        /// </summary>
        public decimal TotalWithSalary
        {
            get { return Total + BaseSalary; }
        }
    }
}
