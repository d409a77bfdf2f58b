/*
 * Holds the steps of one workflow diagram and derives its drawing geometry. A step's NextStop text
 * is a comma-separated list of route numbers that GetNextSteps resolves to steps, and both the
 * arrows and the bounding box build on it. Arrows is a stored list, so Refresh must be called
 * after the steps or their positions change. Setting the selected piece marks only that step as
 * selected.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing;
using System.Linq;

namespace SalesInsightUtilityExe.WFDiagram
{
    /// <summary>
    /// DWorkflowItemDesignerViewModel provides the binding for the DWorkflowEditorView.
    ///
    /// It computes the diagram's geometry from the workflow steps: the canvas size,
    /// the arrows of each step's NextStop list and the box around a step.
    /// </summary>
    public class DWorkflowItemDesignerViewModel : ViewModelBase
    {
        /// <summary>
        /// Padding in pixels added past the right-most and bottom-most step edges.
        /// </summary>
        private const int CanvasMargin = 20;
        private const double ArrowHeadLength = 10;
        /// <summary>
        /// Each head stroke is 10 pixels long and leans π/7 radians (about 25.7 degrees) off the
        /// line on either side.
        /// </summary>
        private const double ArrowHeadAngle = Math.PI / 7;

        private ObservableCollection<DWorkflowDesignerPieceStepViewModel> _workflowSteps = new ObservableCollection<DWorkflowDesignerPieceStepViewModel>();
        private DWorkflowDesignerPieceStepViewModel _selectedDesignerPiece;
        private List<WorkflowArrow> _arrows = new List<WorkflowArrow>();

        #region Properties

        public ObservableCollection<DWorkflowDesignerPieceStepViewModel> WorkflowSteps
        {
            get => _workflowSteps;
            set => SetProperty(ref _workflowSteps, value);
        }

        public DWorkflowDesignerPieceStepViewModel SelectedDesignerPiece
        {
            get => _selectedDesignerPiece;
            set
            {
                if (SetProperty(ref _selectedDesignerPiece, value))
                {
                    foreach (var step in WorkflowSteps)
                    {
                        // Runs only when the selection actually changes; a null value clears every
                        // step's mark.
                        step.IsSelected = step == value;
                    }
                }
            }
        }

        public List<WorkflowArrow> Arrows
        {
            get => _arrows;
            private set => SetProperty(ref _arrows, value);
        }

        #endregion

        #region Methods

        /// <summary>
        /// Computes the arrows from each step to the steps on its NextStop list.
        /// </summary>
        public void Refresh()
        {
            // A new list is built each time, so SetProperty's reference comparison always raises
            // PropertyChanged for Arrows.
            Arrows = WorkflowSteps.SelectMany(GetArrows).ToList();
        }

        /// <summary>
        /// The width of the canvas that holds every step.
        /// </summary>
        public int FindWidth()
        {
            // Steps ending at x 300 and 450 give 470; the empty case avoids Max throwing on no
            // steps.
            return WorkflowSteps.Count == 0 ? 0 : WorkflowSteps.Max(x => x.StartX + x.SizeX) + CanvasMargin;
        }

        /// <summary>
        /// The height of the canvas that holds every step.
        /// </summary>
        public int FindHeight()
        {
            return WorkflowSteps.Count == 0 ? 0 : WorkflowSteps.Max(x => x.StartY + x.SizeY) + CanvasMargin;
        }

        /// <summary>
        /// The box around a step and the steps its arrows lead to.
        /// </summary>
        public Rectangle GetBoundingBoxForWorkflowStep(int routeNum)
        {
            var step = WorkflowSteps.FirstOrDefault(x => x.RouteNum == routeNum);
            if (step == null)
            {
                // No step has this route number; when numbers repeat, only the first match is
                // used.
                return Rectangle.Empty;
            }

            var boundingBox = new Rectangle(step.StartX, step.StartY, step.SizeX, step.SizeY);
            foreach (var target in GetNextSteps(step))
            {
                boundingBox = Rectangle.Union(boundingBox, new Rectangle(target.StartX, target.StartY, target.SizeX, target.SizeY));
            }

            return boundingBox;
        }

        private IEnumerable<DWorkflowDesignerPieceStepViewModel> GetNextSteps(DWorkflowDesignerPieceStepViewModel source)
        {
            // NextStop " 3, 5,x" yields the steps numbered 3 and 5; non-numbers, unknown numbers
            // and self-links are skipped, and a repeated number yields its step twice.
            foreach (var item in (source.NextStop ?? string.Empty).Split(','))
            {
                var target = int.TryParse(item.Trim(), out int routeNum) ? WorkflowSteps.FirstOrDefault(x => x.RouteNum == routeNum) : null;
                if (target != null && target != source)
                {
                    yield return target;
                }
            }
        }

        private IEnumerable<WorkflowArrow> GetArrows(DWorkflowDesignerPieceStepViewModel source)
        {
            foreach (var target in GetNextSteps(source))
            {
                var start = GetBorderPoint(source, target);
                // Each end is clipped to its own box, so the line runs from border to border
                // rather than from centre to centre.
                var end = GetBorderPoint(target, source);
                // The head strokes go back from the end point at this direction minus and plus
                // ArrowHeadAngle.
                double angle = Math.Atan2(end.Y - start.Y, end.X - start.X);

                yield return new WorkflowArrow
                {
                    X1 = start.X,
                    Y1 = start.Y,
                    X2 = end.X,
                    Y2 = end.Y,
                    LeftX = end.X - ArrowHeadLength * Math.Cos(angle - ArrowHeadAngle),
                    LeftY = end.Y - ArrowHeadLength * Math.Sin(angle - ArrowHeadAngle),
                    RightX = end.X - ArrowHeadLength * Math.Cos(angle + ArrowHeadAngle),
                    RightY = end.Y - ArrowHeadLength * Math.Sin(angle + ArrowHeadAngle)
                };
            }
        }

        /// <summary>
        /// Where the line from the step's centre towards the other step's centre leaves the step's box.
        /// </summary>
        private static (double X, double Y) GetBorderPoint(DWorkflowDesignerPieceStepViewModel step, DWorkflowDesignerPieceStepViewModel other)
        {
            double centerX = step.StartX + step.SizeX / 2.0;
            double centerY = step.StartY + step.SizeY / 2.0;
            double dx = other.StartX + other.SizeX / 2.0 - centerX;
            double dy = other.StartY + other.SizeY / 2.0 - centerY;
            // The smaller ratio picks the edge hit first: a 100x40 box whose other centre lies 200
            // right and 50 down gives min(50/200, 20/50) = 0.25, so the point is 50 right and 12.5
            // down, on the right edge.
            double scale = Math.Min(
                dx == 0 ? double.MaxValue : step.SizeX / 2.0 / Math.Abs(dx),
                dy == 0 ? double.MaxValue : step.SizeY / 2.0 / Math.Abs(dy));

            // Both deltas zero means the centres coincide, so the centre itself is returned.
            return scale == double.MaxValue ? (centerX, centerY) : (centerX + dx * scale, centerY + dy * scale);
        }

        #endregion
    }
}
