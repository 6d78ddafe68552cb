/*
 * Delivery application entry with a name, active unless set otherwise.
 */
namespace SyteLix.Data.Dto;

public class DeliveryAppDto
{
    public int Id { get; set; }
    public string? Name { get; set; }
    public bool IsActive { get; set; } = true;
}
