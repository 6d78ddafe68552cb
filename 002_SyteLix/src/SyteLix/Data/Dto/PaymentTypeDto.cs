/*
 * A payment type made of a numeric ID and a display Name, which starts empty rather than null.
 */
namespace SyteLix.Data.Dto
{
    public class PaymentTypeDto
    {
        public int ID { get; set; }
        public string Name { get; set; } = "";
    }
}
