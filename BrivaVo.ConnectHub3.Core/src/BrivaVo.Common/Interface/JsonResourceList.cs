/*
 * A list of single-key updates inside JSON text columns: each item names the column (Title), the
 * key inside the column's JSON object (SubTitle) and the new value (Data).
 */
namespace BrivaVo.Common.Interface
{
    public class JsonResourceList
    {
        public List<JsonResource> Data { get; } = new List<JsonResource>();

        public class JsonResource
        {
            public string Title { get; set; } = string.Empty;
            public string SubTitle { get; set; } = string.Empty;
            public object? Data { get; set; }
        }
    }
}
