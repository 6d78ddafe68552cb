/*
 * Carries one selectable payment method as four plain text properties for display.
 */
namespace SyteLix.Wpf.ViewModel
{
    public class PaymentMethodOption
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string Icon { get; set; }
    }
}
