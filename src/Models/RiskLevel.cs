/*
 * Three risk levels, numbered from zero so that High compares highest.
 */
namespace DatabaseStructureCompare.Models
{
    public enum RiskLevel
    {
        Low,
        Medium,
        High
    }
}
