namespace ElteDor.Core.Domain
{
    // Mức thưởng hoa hồng bán hàng — 6 mức cấu hình, có giá trị mặc định.
    public class CommissionSettings
    {
        public decimal PhoneRate { get; set; } = 20000m;
        public decimal PartRate { get; set; } = 10000m;
        public decimal PartProfitThreshold { get; set; } = 50000m;
        public decimal ServiceRate { get; set; } = 50000m;
        public decimal ServiceProfitThreshold { get; set; } = 200000m;
        public decimal OtherRate { get; set; } = 20000m;
    }
}
