/*
 * Builds a workflow designer with three steps at fixed positions. It checks the canvas size, the
 * arrows drawn from each step's NextStop list, the bounding boxes and step selection. Every test
 * starts from CreateDesigner, which calls Refresh after the steps are set and before any arrows or
 * sizes are read.
 */
using System.Collections.ObjectModel;
using System.Drawing;
using SalesInsightUtilityExe.WFDiagram;
using Xunit;

namespace SalesInsightUtilityExe.Tests
{
    public class WorkflowDesignerTests
    {
        private static DWorkflowItemDesignerViewModel CreateDesigner()
        {
            var designer = new DWorkflowItemDesignerViewModel
            {
                WorkflowSteps = new ObservableCollection<DWorkflowDesignerPieceStepViewModel>
                {
                    new DWorkflowDesignerPieceStepViewModel(1) { RouteNum = 1, StepName = "Scan", NextStop = "2, 3,9", StartX = 0, StartY = 0, SizeX = 100, SizeY = 50 },
                    new DWorkflowDesignerPieceStepViewModel(1) { RouteNum = 2, StepName = "Approve", NextStop = "2", StartX = 200, StartY = 0, SizeX = 100, SizeY = 50 },
                    new DWorkflowDesignerPieceStepViewModel(1) { RouteNum = 3, StepName = "Post", StartX = 0, StartY = 150, SizeX = 100, SizeY = 50 }
                }
            };
            // The tests rely on Refresh having run before they read Arrows.
            designer.Refresh();
            return designer;
        }

        [Fact]
        public void TheCanvasHoldsEveryStepWithAMargin()
        {
            var designer = CreateDesigner();

            // The furthest right edge is 200 + 100 = 300 and the lowest bottom is 150 + 50 = 200,
            // so the expected 320 and 220 add a 20-unit margin; with no steps the width is 0.
            Assert.Equal(320, designer.FindWidth());
            Assert.Equal(220, designer.FindHeight());
            Assert.Equal(0, new DWorkflowItemDesignerViewModel().FindWidth());
        }

        [Fact]
        public void ArrowsRunBetweenTheBordersOfTheStepsOnTheNextStopList()
        {
            var designer = CreateDesigner();

            // Unknown route numbers and a step's own number draw no arrow
            Assert.Equal(2, designer.Arrows.Count);

            var right = designer.Arrows[0];
            // Step 2 is level with step 1, so the arrow runs from the middle of step 1's right
            // edge, (0+100, 0+50/2), to step 2's left edge at x 200; its two head points sit
            // behind the tip, mirrored about y 25.
            Assert.Equal((100d, 25d, 200d, 25d), (right.X1, right.Y1, right.X2, right.Y2));
            Assert.True(right.LeftX < 200 && right.RightX < 200);
            Assert.Equal(25 - right.LeftY, right.RightY - 25, 6);

            var down = designer.Arrows[1];
            // Step 3 is below step 1, so the arrow runs from step 1's bottom centre (50, 50) to
            // step 3's top centre (50, 150), with both head points above 150.
            Assert.Equal((50d, 50d, 50d, 150d), (down.X1, down.Y1, down.X2, down.Y2));
            Assert.True(down.LeftY < 150 && down.RightY < 150);
        }

        [Fact]
        public void AStepsBoundingBoxTakesInTheStepsItLeadsTo()
        {
            var designer = CreateDesigner();

            // Step 1 leads to steps 2 and 3, so its box spans x 0 to 300 and y 0 to 200. Step 2
            // leads only to itself, so its box is its own rectangle, and the unknown number 7
            // gives Rectangle.Empty.
            Assert.Equal(new Rectangle(0, 0, 300, 200), designer.GetBoundingBoxForWorkflowStep(1));
            Assert.Equal(new Rectangle(200, 0, 100, 50), designer.GetBoundingBoxForWorkflowStep(2));
            Assert.Equal(Rectangle.Empty, designer.GetBoundingBoxForWorkflowStep(7));
        }

        [Fact]
        public void SelectingAStepMarksOnlyThatStep()
        {
            var designer = CreateDesigner();

            designer.SelectedDesignerPiece = designer.WorkflowSteps[1];
            // Setting SelectedDesignerPiece updates IsSelected on every step, and setting it to
            // null clears all of them.
            Assert.Equal(new[] { false, true, false }, new[] { designer.WorkflowSteps[0].IsSelected, designer.WorkflowSteps[1].IsSelected, designer.WorkflowSteps[2].IsSelected });

            designer.SelectedDesignerPiece = null;
            Assert.DoesNotContain(designer.WorkflowSteps, x => x.IsSelected);
        }
    }
}
