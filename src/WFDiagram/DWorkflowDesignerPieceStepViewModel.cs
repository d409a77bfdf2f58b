namespace SalesInsightUtilityExe.WFDiagram
{
    /// <summary>
    /// DWorkflowDesignerPieceStepViewModel is one workflow step as the designer draws it,
    /// placed and sized in pixels.
    /// </summary>
    public class DWorkflowDesignerPieceStepViewModel : ViewModelBase
    {
        private bool _isSelected;

        public DWorkflowDesignerPieceStepViewModel(int typeId)
        {
            TypeID = typeId;
        }

        public string Icon { get; set; }
        public string StepName { get; set; }
        public string Migrate { get; set; }
        public bool NewStop { get; set; }
        public string NextStop { get; set; }
        public int RouteNum { get; set; }
        public int SizeX { get; set; }
        public int SizeY { get; set; }
        public int StartX { get; set; }
        public int StartY { get; set; }
        public int TypeID { get; set; }

        /// <summary>
        /// True while the designer marks this step as the selected one.
        /// </summary>
        public bool IsSelected
        {
            get => _isSelected;
            set => SetProperty(ref _isSelected, value);
        }
    }
}
