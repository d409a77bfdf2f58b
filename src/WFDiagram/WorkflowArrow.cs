namespace SalesInsightUtilityExe.WFDiagram
{
    /// <summary>
    /// WorkflowArrow is the line from one step's border to the border of a step on its NextStop list,
    /// with the two strokes of its head, in pixels.
    /// </summary>
    public class WorkflowArrow
    {
        public double X1 { get; set; }
        public double Y1 { get; set; }
        public double X2 { get; set; }
        public double Y2 { get; set; }
        public double LeftX { get; set; }
        public double LeftY { get; set; }
        public double RightX { get; set; }
        public double RightY { get; set; }
    }
}
