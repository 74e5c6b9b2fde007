/*
 * Gives the SQLite accessor its database file name and folder.
 */
namespace BrivaVo.ConnectHub3.Core.LocalResource.SQLiteAccessor
{
    public interface ISQLiteAccessorInitializer
    {
        string GetDBFileName();
        string GetFolderPath();
    }
}
