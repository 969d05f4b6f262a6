namespace DataLayer.Dtos.BillingDtos
{
    /// <summary>
    /// The receipt returned after a plan is paid for.
    /// </summary>
    public class PaymentSuccessfullDto
    {
        public long TransactionId { get; set; }
        public string PaymentType { get; set; } = string.Empty;
        public string RecipientName { get; set; } = string.Empty;
        public string? MobileNumber { get; set; }
        public string Email { get; set; } = string.Empty;
        public string AmountPaid { get; set; } = string.Empty;
    }
}
