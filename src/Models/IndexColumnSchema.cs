/*
 * One index key column: name, position in key, sort direction.
 */
namespace DatabaseStructureCompare.Models
{
    public class IndexColumnSchema
    {
        public string ColumnName { get; set; }
        public int KeyOrdinal { get; set; }
        public bool IsDescending { get; set; }
    }
}
