namespace DatabaseStructureCompare.Models
{
    /// <summary>
    /// Represents the schema definition for a single database column
    /// </summary>
    public class ColumnSchema
    {
        /// <summary>
        /// Gets or sets the column name
        /// </summary>
        public string ColumnName { get; set; }

        /// <summary>
        /// Gets or sets the table name this column belongs to
        /// </summary>
        public string TableName { get; set; }

        /// <summary>
        /// Gets or sets the data type (e.g., "varchar", "int", "datetime")
        /// </summary>
        public string DataType { get; set; }

        /// <summary>
        /// Gets or sets the maximum length for character/binary types (-1 for MAX)
        /// </summary>
        public int? MaxLength { get; set; }

        /// <summary>
        /// Gets or sets the precision for numeric types
        /// </summary>
        public int? Precision { get; set; }

        /// <summary>
        /// Gets or sets the scale for numeric types
        /// </summary>
        public int? Scale { get; set; }

        /// <summary>
        /// Gets or sets whether the column allows NULL values
        /// </summary>
        public bool IsNullable { get; set; }

        /// <summary>
        /// Gets or sets the default value for the column
        /// </summary>
        public string DefaultValue { get; set; }

        /// <summary>
        /// Gets or sets whether this column is part of the primary key
        /// </summary>
        public bool IsPrimaryKey { get; set; }

        /// <summary>
        /// Gets or sets whether this column is an identity column
        /// </summary>
        public bool IsIdentity { get; set; }

        /// <summary>
        /// Gets or sets the ordinal position of the column in the table
        /// </summary>
        public int OrdinalPosition { get; set; }

        /// <summary>
        /// Gets the full type definition including length/precision
        /// </summary>
        /// <returns>Type definition string (e.g., "varchar(50)", "numeric(18,2)")</returns>
        public string GetFullTypeDefinition()
        {
            // A null DataType throws here. Comparisons use the lower-cased name, but the output
            // keeps the original casing.
            string baseType = DataType.ToLower();

            // Types that use MaxLength
            if (baseType == "varchar" || baseType == "nvarchar" || 
                baseType == "char" || baseType == "nchar")
            {
                // When no length is set, control falls through to the bare type name.
                if (MaxLength.HasValue)
                {
                    // A MaxLength of -1 stands for MAX, so nvarchar with -1 gives "nvarchar(MAX)"
                    // and with 50 gives "nvarchar(50)". The value is printed as stored, with no
                    // byte-to-character conversion.
                    if (MaxLength.Value == -1)
                        return $"{DataType}(MAX)";
                    return $"{DataType}({MaxLength.Value})";
                }
            }

            // Types that use Precision and Scale
            if (baseType == "decimal" || baseType == "numeric")
            {
                if (Precision.HasValue)
                {
                    // With precision 18 and scale 2 this gives "decimal(18,2)". Without a scale
                    // only the precision is shown, and with no precision only the bare type name.
                    if (Scale.HasValue)
                        return $"{DataType}({Precision.Value},{Scale.Value})";
                    return $"{DataType}({Precision.Value})";
                }
            }

            // Binary types
            if (baseType == "varbinary" || baseType == "binary")
            {
                // Binary types follow the same -1 means MAX rule as the character types.
                if (MaxLength.HasValue)
                {
                    if (MaxLength.Value == -1)
                        return $"{DataType}(MAX)";
                    return $"{DataType}({MaxLength.Value})";
                }
            }

            // Types without length/precision (int, datetime, etc.)
            return DataType;
        }

        /// <summary>
        /// Returns a string representation of this column schema
        /// </summary>
        /// <returns>A descriptive string</returns>
        public override string ToString()
        {
            string nullable = IsNullable ? "NULL" : "NOT NULL";
            string identity = IsIdentity ? " IDENTITY" : "";
            string pk = IsPrimaryKey ? " PK" : "";
            string defaultVal = !string.IsNullOrEmpty(DefaultValue) ? $" DEFAULT {DefaultValue}" : "";

            // This text is for display only. The default value is appended exactly as stored.
            return $"{ColumnName} {GetFullTypeDefinition()} {nullable}{identity}{pk}{defaultVal}";
        }
    }
}
