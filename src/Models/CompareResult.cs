/*
 * Holds one comparison run: the two database schemas compared, the differences found between them
 * and when the result was created. Its query methods filter the Differences list by type, risk
 * level or IsSelected, each into a new list that can change without touching Differences.
 * GetSummary counts Differences by risk level to build a one-line report.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DatabaseStructureCompare.Models
{
    public class CompareResult
    {
        public DatabaseSchema SourceDatabase { get; set; }
        public DatabaseSchema TargetDatabase { get; set; }
        public List<CompareDifference> Differences { get; set; }
        public DateTime ComparisonDate { get; set; }

        public CompareResult()
        {
            Differences = new List<CompareDifference>();
            // Set once in the constructor from the local clock, so it records when this object was
            // created.
            ComparisonDate = DateTime.Now;
        }

        public List<CompareDifference> GetDifferencesByType(DifferenceType type)
            => Differences.Where(d => d.DifferenceType == type).ToList();

        public List<CompareDifference> GetDifferencesByRiskLevel(RiskLevel riskLevel)
            => Differences.Where(d => d.RiskLevel == riskLevel).ToList();

        public List<CompareDifference> GetSelectedDifferences()
            => Differences.Where(d => d.IsSelected).ToList();

        public int GetCountByRiskLevel(RiskLevel riskLevel)
            => Differences.Count(d => d.RiskLevel == riskLevel);

        public bool HasDifferences() => Differences.Count > 0;

        public string GetSummary()
        {
            int total = Differences.Count;
            int low = GetCountByRiskLevel(RiskLevel.Low);
            int medium = GetCountByRiskLevel(RiskLevel.Medium);
            int high = GetCountByRiskLevel(RiskLevel.High);
            return $"Total Differences: {total} (Low: {low}, Medium: {medium}, High: {high})";
        }

        public override string ToString()
            => $"Comparison: {SourceDatabase?.DatabaseName} vs {TargetDatabase?.DatabaseName} - {GetSummary()}";
    }
}
