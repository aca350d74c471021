/*
 * Describes one parameter of a stored procedure or function and renders it as its name, sized type
 * and an OUTPUT marker when it is an output parameter.
 */
using System;

namespace DatabaseStructureCompare.Models
{
    /// <summary>
    /// Routine (Stored Procedure / Function) parameter definition
    /// </summary>
    public class RoutineParameterSchema
    {
        public string ParameterName { get; set; }
        public int OrdinalPosition { get; set; }
        public string DataType { get; set; }
        public int? MaxLength { get; set; }
        public int? Precision { get; set; }
        public int? Scale { get; set; }
        public bool IsOutput { get; set; }

        /// <summary>
        /// Get full type definition including lengths
        /// </summary>
        public string GetFullTypeDefinition()
        {
            // Type matching uses a lowercased copy, while the output keeps DataType's own casing;
            // DataType must not be null.
            string type = DataType.ToLower();
            
            if ((type == "varchar" || type == "nvarchar" || type == "char" || type == "nchar") && MaxLength.HasValue)
            {
                // -1 means MAX: nvarchar with MaxLength -1 gives nvarchar(MAX), and with 50 gives
                // nvarchar(50); without MaxLength the bare type is returned.
                if (MaxLength.Value == -1)
                    return $"{DataType}(MAX)";
                return $"{DataType}({MaxLength.Value})";
            }
            
            // Precision 18 with Scale 2 gives decimal(18,2), and without Scale gives decimal(18);
            // all other types return DataType unchanged.
            if ((type == "decimal" || type == "numeric") && Precision.HasValue)
            {
                if (Scale.HasValue)
                    return $"{DataType}({Precision.Value},{Scale.Value})";
                return $"{DataType}({Precision.Value})";
            }
            
            return DataType;
        }

        public override string ToString()
        {
            string output = IsOutput ? " OUTPUT" : "";
            return $"{ParameterName} {GetFullTypeDefinition()}{output}";
        }
    }
}
