using GarsaLia.Configurations;

namespace DataLayer.Dtos.AdminDtos.PaymentsDto
{
    /// <summary>
    /// One payment in the admin list. Date is formatted "MMMM dd, yyyy".
    /// </summary>
    public class ViewPaymentsDto
    {
        public Guid Id { get; set; }
        public string UserName { get; set; } = string.Empty;
        public string Email { get; set; } = string.Empty;
        public string PackageName { get; set; } = string.Empty;
        public string Date { get; set; } = string.Empty;
        public decimal Amount { get; set; }
        public PaymentStatuses Status { get; set; }
    }
}
