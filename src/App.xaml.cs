using System.Windows;

namespace SalesInsightUtilityExe
{
    /// <summary>
    /// The MetaViewer Sales Insight Utility: it starts the MainWindow.
    /// </summary>
    public partial class App : Application
    {
    }
}
