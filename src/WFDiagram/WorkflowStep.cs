namespace SalesInsightUtilityExe.WFDiagram
{
    /// <summary>
    /// WorkflowStep holds one step of a classification's workflow, read from [Route].
    /// Its positions and sizes are in twips.
    /// </summary>
    public class WorkflowStep
    {
        public int Conditional { get; set; }
        public string CondExpr { get; set; }
        public int CondFail { get; set; }
        public string Form { get; set; }
        public string Icon { get; set; }
        public string StepName { get; set; }
        public int Migrate { get; set; }
        public bool NewStop { get; set; }
        public string NextStop { get; set; }
        public int RouteNum { get; set; }
        public int SizeX { get; set; }
        public int SizeY { get; set; }
        public int StartX { get; set; }
        public int StartY { get; set; }
        public int TypeID { get; set; }
    }
}
