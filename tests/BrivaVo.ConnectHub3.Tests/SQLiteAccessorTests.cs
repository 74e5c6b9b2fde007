/*
 * The local storage job: SQLiteAccessor on a temporary folder creates its table, keeps rows,
 * reads them by a filter, updates and deletes them (a failed JSON update reports false), and
 * rebuilds the table when columns change.
 */
using BrivaVo.Common.Interface;
using BrivaVo.ConnectHub3.Core.LocalResource.SQLiteAccessor;
using Xunit;

namespace BrivaVo.ConnectHub3.Tests
{
    /// <summary>
    /// The test works in a random folder under the temp path and deletes that folder only after
    /// every assertion has passed.
    /// </summary>
    public class SQLiteAccessorTests
    {
        /// <summary>
        /// Points the accessor at the given folder, with a fixed database file name.
        /// </summary>
        private class Folder(string path) : ISQLiteAccessorInitializer
        {
            public string GetDBFileName() => "SQLiteData.db";
            public string GetFolderPath() => path;
        }

        /// <summary>
        /// Builds a ResourceList of title/value pairs, used both as the data to write and as the
        /// filter that selects rows.
        /// </summary>
        private static ResourceList Row(params (string title, object value)[] items)
        {
            var list = new ResourceList();
            foreach (var (title, value) in items)
                list.Data.Add(new ResourceList.Resource { Title = title, Data = value });
            return list;
        }

        /// <summary>
        /// Builds a ResourceList of title/type pairs, used for column definitions.
        /// </summary>
        private static ResourceList Columns(params (string title, string type)[] items)
        {
            var list = new ResourceList();
            foreach (var (title, type) in items)
                list.Data.Add(new ResourceList.Resource { Title = title, DataType = type });
            return list;
        }

        [Fact]
        public async Task Rows_are_created_read_updated_deleted_and_survive_a_column_change()
        {
            var folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            ILocalResourceAccessor accessor = new SQLiteAccessor(new Folder(folder));

            // Machineid goes in the first list and the other columns in the second; the refused
            // duplicate below shows that the first list keeps Machineid values unique.
            Assert.True(await accessor.Initialize("Printers", Columns(("Machineid", "TEXT")), Columns(("Nickname", "TEXT"), ("Setting", "INTEGER"))));
            Assert.True(await accessor.IsExistedTable("Printers"));

            Assert.True(await accessor.CreateData("Printers", Row(("Machineid", "A_1"), ("Nickname", "first"), ("Setting", 1))));
            Assert.True(await accessor.CreateData("Printers", Row(("Machineid", "B_2"), ("Nickname", "second"), ("Setting", 2))));
            Assert.False(await accessor.CreateData("Printers", Row(("Machineid", "A_1"))));

            // The filter on Setting = 2 matches only B_2.
            var rows = await accessor.ReadData("Printers", Row(("Setting", 2)));
            Assert.Equal("B_2", Assert.Single(rows).Data.Find(r => r.Title == "Machineid")!.Data);

            // The first Row selects the rows and the second holds the new values.
            Assert.True(await accessor.UpdateData("Printers", Row(("Machineid", "A_1")), Row(("Nickname", "renamed"))));
            rows = await accessor.ReadData("Printers", Row(("Machineid", "A_1")));
            Assert.Equal("renamed", Assert.Single(rows).Data.Find(r => r.Title == "Nickname")!.Data);

            var missingColumn = new JsonResourceList();
            missingColumn.Data.Add(new JsonResourceList.JsonResource { Title = "Settings", SubTitle = "port", Data = 1 });
            // The JSON overload names a column, "Settings", that the table lacks, and it reports
            // false.
            Assert.False(await ((SQLiteAccessor)accessor).UpdateData("Printers", Row(("Machineid", "A_1")), missingColumn));

            // Setting is dropped and Address is added, and the row count afterwards shows that
            // both rows survive the rebuild.
            Assert.True(await accessor.UpdateResource("Printers", Columns(("Setting", "INTEGER")), new ResourceList(), Columns(("Address", "TEXT"))));
            var titles = (await accessor.GetResourceTitle("Printers")).Data.Select(r => r.Title).ToList();
            Assert.Contains("Address", titles);
            Assert.DoesNotContain("Setting", titles);
            Assert.Equal(2, (await accessor.ReadData("Printers", new ResourceList())).Count);

            Assert.True(await accessor.DeleteData("Printers", Row(("Machineid", "B_2"))));
            Assert.Equal("A_1", Assert.Single(await accessor.ReadData("Printers", new ResourceList())).Data.Find(r => r.Title == "Machineid")!.Data);
            Directory.Delete(folder, true);
        }
    }
}
