namespace SalesInsightUtilityExe
{
    /// <summary>
    /// Helper holds the constants shared by the report's drawing code.
    /// </summary>
    public static class Helper
    {
        /// <summary>
        /// MetaViewer stores the workflow designer's positions and sizes in twips, 15 to a pixel.
        /// </summary>
        public const int TwipsPerPixel = 15;
    }
}
