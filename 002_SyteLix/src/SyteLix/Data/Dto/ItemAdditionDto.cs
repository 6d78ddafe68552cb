namespace SyteLix.Data.Dto;

/// <summary>
/// An item extra as the sale screen lists it.
/// </summary>
public class ItemAdditionDto
{
    public long Id { get; set; }
    public string Name { get; set; } = "";
}
