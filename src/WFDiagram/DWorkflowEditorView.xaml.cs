using System.Windows.Controls;

namespace SalesInsightUtilityExe.WFDiagram
{
    /// <summary>
    /// DWorkflowEditorView draws a classification's workflow diagram.
    /// Its DataContext is a DWorkflowItemDesignerViewModel.
    /// </summary>
    public partial class DWorkflowEditorView : UserControl
    {
        public DWorkflowEditorView()
        {
            InitializeComponent();
        }
    }
}
