using System.Text.RegularExpressions;

namespace DataLayer.Configurations.CheckCardType
{
    /// <summary>
    /// Card brands told apart by the number's issuer prefix (IIN) and length.
    /// </summary>
    public enum CardType
    {
        UnKnownCardType,
        Visa,
        MasterCard,
        AmericanExpress,
        Discover,
        DinersClub,
        JCB,
        UnionPay
    }

    public static class Card
    {
        // Checked in order; the first match wins (Discover's 622126-622925 range comes before
        // UnionPay's wider 62 prefix). A lookahead fixes the allowed lengths, the rest the prefix.
        private static readonly (CardType Type, Regex Pattern)[] Rules =
        {
            (CardType.Visa, new Regex(@"^(?=[0-9]{13}\z|[0-9]{16}\z|[0-9]{19}\z)4")),
            (CardType.MasterCard, new Regex(@"^(?=[0-9]{16}\z)(5[1-5]|222[1-9]|22[3-9]|2[3-6]|27[01]|2720)")),
            (CardType.AmericanExpress, new Regex(@"^(?=[0-9]{15}\z)3[47]")),
            (CardType.Discover, new Regex(@"^(?=[0-9]{16,19}\z)(6011|64[4-9]|65|622(12[6-9]|1[3-9][0-9]|[2-8][0-9]{2}|9[01][0-9]|92[0-5]))")),
            (CardType.DinersClub, new Regex(@"^(?=[0-9]{14,19}\z)3(0[0-5]|[689])")),
            (CardType.JCB, new Regex(@"^(?=[0-9]{16,19}\z)35(2[89]|[3-8])")),
            (CardType.UnionPay, new Regex(@"^(?=[0-9]{16,19}\z)62")),
        };

        /// <summary>
        /// Spaces and dashes in the number are ignored; anything else that is not a digit, or a
        /// prefix/length no rule knows, gives UnKnownCardType.
        /// </summary>
        public static CardType FindCardType(string cardNumber)
        {
            if (string.IsNullOrWhiteSpace(cardNumber))
            {
                return CardType.UnKnownCardType;
            }

            var number = cardNumber.Replace(" ", "").Replace("-", "");

            foreach (var (type, pattern) in Rules)
            {
                if (pattern.IsMatch(number))
                {
                    return type;
                }
            }

            return CardType.UnKnownCardType;
        }
    }
}
