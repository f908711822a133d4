/*
 * Sorts each Align value into its row (top, bottom) and column (left, right) and into the centered
 * row or column; Actor's GetDisplayPosition uses the right, bottom and centered tests to shift a
 * drawn area. Align.Center counts as centered on both axes, while a middle-row value such as
 * CenterLeft is neither top nor bottom.
 */
namespace Engine
{
    static class EnumExtensions
    {
        public static bool IsTop(this Align align)
        {
            return (align == Align.TopLeft || align == Align.TopCenter || align == Align.TopRight);
        }

        public static bool IsBottom(this Align align)
        {
            return (align == Align.BottomLeft || align == Align.BottomCenter || align == Align.BottomRight);
        }

        public static bool IsLeft(this Align align)
        {
            return (align == Align.TopLeft || align == Align.CenterLeft || align == Align.BottomLeft);
        }

        public static bool IsRight(this Align align)
        {
            return (align == Align.TopRight || align == Align.CenterRight || align == Align.BottomRight);
        }

        public static bool IsXCentered(this Align align)
        {
            return (align == Align.Center || align == Align.TopCenter || align == Align.BottomCenter);
        }

        public static bool IsYCentered(this Align align)
        {
            return (align == Align.Center || align == Align.CenterLeft || align == Align.CenterRight);
        }
    }
}
