/*
 * A plain data holder with settable properties and no logic; nothing here checks that its ids or
 * route steps point at existing rows.
 */
namespace SalesInsightUtilityExe.Models
{
    /// <summary>
    /// TaskTemplateInfo holds a task that runs at a workflow step, read from [TaskTemp] and [Task].
    /// </summary>
    public class TaskTemplateInfo
    {
        public int TaskId { get; set; }
        public string TaskName { get; set; }
        public string TaskDescription { get; set; }
        public int TaskTemplateId { get; set; }
        public string TaskTemplateName { get; set; }
        public string TaskTemplateDescription { get; set; }
        public int ClassId { get; set; }
        /// <summary>
        /// These three route fields are plain ints, so an unset one reads as 0.
        /// </summary>
        public int RouteStep { get; set; }
        public int SuccessRouteStep { get; set; }
        public int FailureRouteStep { get; set; }
        public string Implementation { get; set; }
        public int ImplementationType { get; set; }
        public string InputParameters { get; set; }
        public int Type { get; set; }
        public bool IsEnabled { get; set; }
    }
}
