namespace SalesInsightUtilityExe.Models
{
    /// <summary>
    /// BubblePosition is the box, in points from the page's top-left corner, that a summary bubble is drawn in.
    /// </summary>
    public class BubblePosition
    {
        public BubblePosition(double x, double y, double width, double height)
        {
            X = x;
            Y = y;
            Width = width;
            Height = height;
        }

        public double X { get; }
        public double Y { get; }
        public double Width { get; }
        public double Height { get; }
        public double CenterX => X + Width / 2;
    }
}
