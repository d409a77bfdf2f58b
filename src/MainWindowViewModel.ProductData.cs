using System;
using System.Collections.Generic;

namespace SalesInsightUtilityExe
{
    public partial class MainWindowViewModel : ViewModelBase, IDisposable
    {
        #region Product Data

        // Classification names that ship with MetaViewer's models: the report counts these as recognized.
        // The product's full lists are kept by the product team; these are the ones this release knows.
        private readonly HashSet<string> _knownActiveClassNames = new HashSet<string>
        {
            "AP Invoices",
            "Expense Reports",
            "Purchase Orders",
            "Receiving Documents",
            "Vendor Documents"
        };

        /// <summary>
        /// Both sets use the default case-sensitive comparer, so a name differing only in case is
        /// not recognized.
        /// </summary>
        private readonly HashSet<string> _knownArchiveClassNames = new HashSet<string>
        {
            "AP Invoice Archive",
            "Check Archive",
            "Purchase Order Archive"
        };

        // Names of the [TaskTemp].[Type] codes; a code without a name is shown as its number.
        private readonly Dictionary<int, string> _taskTemplateTypes = new Dictionary<int, string>
        {
            { 0, "Manual" },
            { 1, "Automatic" }
        };

        #endregion

        #region Workflow Diagram Helpers

        /// <summary>
        /// Converts a workflow designer X position or width from twips to pixels.
        /// </summary>
        private int AdjustXtoPixels(int twips)
        {
            // Integer division drops the remainder, so a size smaller than one pixel's worth of
            // twips becomes 0.
            return twips / Helper.TwipsPerPixel;
        }

        /// <summary>
        /// Converts a workflow designer Y position or height from twips to pixels.
        /// </summary>
        private int AdjustYtoPixels(int twips)
        {
            return twips / Helper.TwipsPerPixel;
        }

        /// <summary>
        /// The text of a task template's [Type] code.
        /// </summary>
        private string GetTemplateType(int type)
        {
            // A code that has no name comes back as its number, for example 2 gives "2".
            return _taskTemplateTypes.TryGetValue(type, out string name) ? name : type.ToString();
        }

        #endregion

        #region IDisposable

        /// <summary>
        /// Releases the report and the classifications the view model holds.
        /// </summary>
        public void Dispose()
        {
            // Repeated calls do nothing.
            if (_disposed)
            {
                return;
            }

            // References are only dropped here. Report code that reads these fields after Dispose
            // meets null.
            _currentPdfDocument = null;
            _activeClassifications = null;
            _archiveClassifications = null;
            _disposed = true;
        }

        #endregion
    }
}
