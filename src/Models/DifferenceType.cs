/*
 * Each kind of schema difference is named by object kind with Missing, Extra or Different
 * variants, though not every kind has all three. Tables have no Different member, columns split
 * Different into specific attributes, and primary keys and defaults have no Extra member.
 */
namespace DatabaseStructureCompare.Models
{
    /// <summary>
    /// Values are numbered by position from zero, so inserting a member shifts the numbers of every
    /// member after it.
    /// </summary>
    public enum DifferenceType
    {
        MissingTable,
        ExtraTable,
        MissingColumn,
        ExtraColumn,
        DifferentColumnType,
        DifferentColumnLength,
        DifferentPrecision,
        DifferentScale,
        DifferentNullable,
        DifferentDefaultValue,
        MissingPrimaryKey,
        DifferentPrimaryKey,
        MissingForeignKey,
        DifferentForeignKey,
        ExtraForeignKey,
        MissingDefaultConstraint,
        DifferentDefaultConstraint,
        MissingCheckConstraint,
        DifferentCheckConstraint,
        ExtraCheckConstraint,
        MissingIndex,
        DifferentIndex,
        ExtraIndex,
        MissingView,
        DifferentView,
        ExtraView,
        MissingStoredProcedure,
        DifferentStoredProcedure,
        ExtraStoredProcedure,
        MissingFunction,
        DifferentFunction,
        ExtraFunction,
        MissingTrigger,
        DifferentTrigger,
        ExtraTrigger,
    }
}
