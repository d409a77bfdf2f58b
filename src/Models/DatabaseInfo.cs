namespace SalesInsightUtilityExe.Models
{
    /// <summary>
    /// DatabaseInfo holds what the report reads from the MetaViewer [System] table.
    /// </summary>
    public class DatabaseInfo
    {
        public string CompanyName { get; set; }
        public string ApplicationName { get; set; }
        public string DBVersion { get; set; }
        public string DBVersionEnh { get; set; }
        public string SharedPath { get; set; }
    }
}
