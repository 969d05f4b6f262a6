namespace DataLayer.Dtos.BillingDtos
{
    /// <summary>
    /// The latest payment of an organization, formatted for display: ExpirationDate is the
    /// plan's end date "MM/dd/yyyy", CardExpiry the card's "MM/yy".
    /// </summary>
    public class ActiveBillingDto
    {
        public string PlanName { get; set; } = string.Empty;
        public string Amount { get; set; } = string.Empty;
        public string duration { get; set; } = string.Empty;
        public string? cardType { get; set; }
        public int LastFourDigits { get; set; }
        public string ExpirationDate { get; set; } = string.Empty;
        public string? CardHolderName { get; set; }
        public string CardExpiry { get; set; } = string.Empty;
    }
}
