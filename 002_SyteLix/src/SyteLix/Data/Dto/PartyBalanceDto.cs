/*
 * Pairs a party with its debit and credit totals; Balance is stored as given, not computed from
 * them.
 */
namespace SyteLix.Data.Dto
{
    public class PartyBalanceDto
    {
        public long PartyId { get; set; }
        public string PartyName { get; set; }
        public double TotalDebit { get; set; }
        public double TotalCredit { get; set; }
        public double Balance { get; set; }
    }
}
