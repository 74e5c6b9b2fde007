/*
 * Local table store used by the core and by printer plug-ins: create/reconcile a table, then
 * read, create, update and delete rows described by ResourceLists.
 */
namespace BrivaVo.Common.Interface
{
    public interface ILocalResourceAccessor
    {
        /// <summary>Creates the table if needed; false when its columns differ from the wanted ones.</summary>
        Task<bool> Initialize(string title, ResourceList primaryResourceLists, ResourceList resourceLists);
        /// <summary>Rows matching every condition in particular (all rows when it is empty).</summary>
        Task<List<ResourceList>> ReadData(string title, ResourceList particular);
        Task<bool> CreateData(string title, ResourceList resourceLists);
        Task<bool> UpdateData(string title, ResourceList particular, ResourceList resourceLists);
        Task<bool> DeleteData(string title, ResourceList particular);
        /// <summary>The table's column titles.</summary>
        Task<ResourceList> GetResourceTitle(string title);
        Task<bool> UpdateResource(string title, ResourceList DropResouceLists, ResourceList AddResourceListsPrimary, ResourceList AddResourceListData);
        Task<bool> IsExistedTable(string tableName);
    }
}
