/*
 * A flat data object for dashboard qualification figures. Its members form separate groups:
 * per-status counts, a labelled share, and qualified, unqualified and stand-by totals. Members a
 * chart does not fill stay at their defaults.
 */
namespace DataLayer.Dtos.Dashboard
{
    /// <summary>
    /// Qualification figures for one date, or one labelled share (Label, Count, Percent).
    /// </summary>
    public class QualificationDto
    {
        public DateTime DateTime { get; set; }
        public int Count { get; set; }

        public int P1 { get; set; }
        public int P2 { get; set; }
        public int Needs_QC { get; set; }
        public int Redaction_Incomplete { get; set; }
        public int Needs_SME { get; set; }
        public int Missing_Document { get; set; }
        public int No { get; set; }

        public string? Label { get; set; }
        /// <summary>
        /// Percent is a double, so a share such as 33.3 keeps its fraction.
        /// </summary>
        public double Percent { get; set; }

        public int QualifiedCounts { get; set; }
        public int UnQualifiedCounts { get; set; }
        public int StandByCounts { get; set; }
    }
}
