/*
 * Five icon anchor positions: three along the top edge, two along the bottom.
 */
namespace MidaRa.Configuration.Enums
{
    public enum IconAlignment
    {
        TopLeft,
        TopCenter,
        TopRight,
        BottomLeft,
        BottomRight
    }
}
