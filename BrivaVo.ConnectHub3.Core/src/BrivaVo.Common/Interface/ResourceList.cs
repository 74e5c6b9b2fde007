/*
 * A list of named values passed to and from the local resource store. Depending on the call it
 * holds column definitions (Title, SQL DataType, default value in Data), column=value pairs to
 * write, or equality conditions joined by AND; ReadData returns one list per row.
 */
namespace BrivaVo.Common.Interface
{
    public class ResourceList
    {
        public List<Resource> Data { get; } = new List<Resource>();

        public class Resource
        {
            /// <summary>Column name.</summary>
            public string Title { get; set; } = string.Empty;
            /// <summary>SQL type text such as "TEXT" or "INTEGER".</summary>
            public string DataType { get; set; } = string.Empty;
            /// <summary>Value, condition value or column default; null means none.</summary>
            public object? Data { get; set; }
        }
    }
}
