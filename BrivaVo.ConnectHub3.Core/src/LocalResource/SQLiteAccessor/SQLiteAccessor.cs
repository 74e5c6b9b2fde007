/*
 * Stores resource tables in one SQLite file inside a folder supplied by the initializer. Every
 * call opens its own private-cache connection and closes it before returning. Initialize must run
 * first, because it is the only method that opens with ReadWriteCreate: it creates the file and
 * the table, then checks the live schema against the primary and plain resource lists. The row
 * methods build SQL text from resource titles, bind resource values as numbered parameters, and
 * filter rows with a WHERE clause of equality tests joined by AND. GetColumnsInfo reads the schema
 * that UpdateResource uses to rebuild a table through a temporary copy, while the JsonResourceList
 * overload of UpdateData rewrites single keys inside JSON columns.
 */
using System.Text;
using Microsoft.Data.Sqlite;
using Newtonsoft.Json.Linq;
using BrivaVo.Common.Interface;
using BrivaVo.Common.Utility;

namespace BrivaVo.ConnectHub3.Core.LocalResource.SQLiteAccessor
{
    /// <summary>
    /// ローカルリソースアクセス クラス
    /// </summary>
    public class SQLiteAccessor : ILocalResourceAccessor
    {
		#region Members

        /// <summary>
        /// Folder taken from the initializer; the constructor creates it if it is missing, so the
        /// database file can be created inside it later.
        /// </summary>
        private readonly string _dbfolderPath;
        /// <summary>
        /// Full path of the database file; every connection string in the class points at it, and
        /// IsDBExist tests for it.
        /// </summary>
        private readonly string DBFilePath = string.Empty;

        #endregion Members

        #region Constructor

        /// <summary>
        /// Only the folder is created here; the database file itself appears the first time
        /// Initialize opens it in ReadWriteCreate mode.
        /// </summary>
        public SQLiteAccessor(ISQLiteAccessorInitializer initializer)
        {
            _dbfolderPath = initializer.GetFolderPath();
            PrepareFolder();

            DBFilePath = Path.Combine(_dbfolderPath, initializer.GetDBFileName());
        }
        private void PrepareFolder()
        {
            // CreateDirectory would also succeed on an existing folder, so the check only skips a
            // call that would do nothing.
            if (!Directory.Exists(_dbfolderPath))
            {
                Directory.CreateDirectory(_dbfolderPath);
            }
        }
        #endregion Constructor

        #region Method

        /// <summary>
        /// データベースの存在確認
        /// </summary>
        /// <returns>存在する / 存在しない</returns>
        public bool IsDBExist()
        {
            // Only the file is checked; whether a given table exists is answered by
            // IsExistedTable.
            return File.Exists(DBFilePath);
        }

        /// <summary>
        /// データベースの初期化
        /// </summary>
        /// <param name="title">リソースタイトル</param>
        /// <param name="primaryResourceLists">プライマリ キー リソース リスト</param>
        /// <param name="resourceLists">リソース リスト</param>
        /// <returns>TRUE：成功 / FALSE：失敗</returns>
        public async Task<bool> Initialize(string title,ResourceList primaryResourceLists, ResourceList resourceLists)
        {
            // Without at least one primary column the statement would end in an empty PRIMARY
            // KEY() clause, so the call is refused before any connection is opened.
            if (primaryResourceLists.Data.Count == 0)
                return false;

            // ReadWriteCreate makes this the one method that creates the database file when it is
            // missing; the other methods open with ReadWrite or ReadOnly.
            SqliteConnectionStringBuilder connectionStringBuilder = new SqliteConnectionStringBuilder()
            {
                DataSource = DBFilePath,
                Mode = SqliteOpenMode.ReadWriteCreate,
                Cache = SqliteCacheMode.Private
            };

            using SqliteConnection db = new SqliteConnection(connectionStringBuilder.ConnectionString);
            await db.OpenAsync();

            #region CREATEテーブル処理

            ResourceList.Resource res;
            StringBuilder addResouce = new StringBuilder();
            StringBuilder addPrimarystr;

            #region アドオン リソースリスト カラム作成

            // Each column is written as "Title DataType" with an optional DEFAULT. String defaults
            // are quoted with embedded single quotes doubled, and other values use their ToString
            // form. Example: primary id INTEGER and plain name TEXT with default a'b give "id
            // INTEGER ,name TEXT DEFAULT 'a''b'".
            for (int i = 0; i < primaryResourceLists.Data.Count; i++)
            {
                res = primaryResourceLists.Data[i];

                if (i != 0)
                    addResouce.Append(", ");

                addResouce.Append($"{res.Title} {res.DataType}");

                if (res.Data != null)
                {
                    addResouce.Append($" DEFAULT ");
                    addResouce.Append(res.Data.GetType() == typeof(string) ? $"'{res.Data.ToString()?.Replace("'", "''")}'" : $"{res.Data}");
                }
            }

            // Plain columns always start with a separator, because the primary list is known to be
            // non-empty at this point.
            for (int i = 0; i < resourceLists.Data.Count; i++)
            {
                res = resourceLists.Data[i];
                addResouce.Append(" ,");
                addResouce.Append($"{res.Title} {res.DataType}");

                if (res.Data != null)
                {
                    addResouce.Append($" DEFAULT ");
                    addResouce.Append(res.Data.GetType() == typeof(string) ? $"'{res.Data.ToString()?.Replace("'", "''")}'" : $"{res.Data}");
                }
            }

            #endregion アドオン リソースリスト カラム作成

            #region プライマリーリソース作成

            addPrimarystr = new StringBuilder();

            // Key columns are listed in the order of the primary list, which fixes the order of
            // the composite key.
            for (int j = 0; j < primaryResourceLists.Data.Count; j++)
            {
                res = primaryResourceLists.Data[j];
                addPrimarystr.Append(j == 0 ? " " + res.Title : ", " + res.Title);
            }

            #endregion プライマリーリソース作成

            // IF NOT EXISTS leaves an existing table untouched even when its columns differ; the
            // schema check below is what catches such a mismatch. Completing the example above:
            // "CREATE TABLE IF NOT EXISTS T(id INTEGER ,name TEXT DEFAULT 'a''b', PRIMARY KEY(
            // id))".
            SqliteCommand createCommand = new SqliteCommand
            {
                Connection = db,
                CommandText = $"CREATE TABLE IF NOT EXISTS {title}({addResouce}, PRIMARY KEY({addPrimarystr}))"
            };

            try
            {
                await createCommand.ExecuteNonQueryAsync();
            }
            catch
            {

                // A failed CREATE ends the call with false, and the schema check is not reached.
                db.Close();
                return false;
            }
            finally
            {
                createCommand.Dispose();
            }

            #endregion CREATEテーブル処理

            #region SQLite情報取得

            SqliteCommand selectCommand = new SqliteCommand
            {
                Connection = db,
                CommandText = "SELECT name, pk FROM pragma_table_info(@TITLE)"
            };
            selectCommand.Parameters.AddWithValue("@TITLE", title);

            SqliteDataReader reader = await selectCommand.ExecuteReaderAsync();
            Dictionary<string, byte> dbKeyNames = new Dictionary<string, byte>();

            // Column names are unique within a table, so Add never meets a duplicate key here.
            while (reader.Read())
            {
                dbKeyNames.Add(reader.GetString(0), reader.GetByte(1));
            }

            // The reader has been consumed before the connection closes, so the checks below work
            // from the dictionary alone.
            selectCommand.Dispose();
            db.Close();

            #endregion SQLite情報取得

            #region テーブル設定内容チェック

            // Three tests must all pass: every primary resource is a key column, every plain
            // resource is a non-key column, and the table has no column outside the two lists.
            // Example: a table that already holds an extra column note makes the last loop return
            // false.
            List<string> resouceTitles = new List<string>();

            foreach (var primaryResource in primaryResourceLists.Data)
            {
                if (!dbKeyNames.ContainsKey(primaryResource.Title) || dbKeyNames[primaryResource.Title] == 0)
                    return false;

                resouceTitles.Add(primaryResource.Title);
            }

            foreach (var resource in resourceLists.Data)
            {
                if (!dbKeyNames.ContainsKey(resource.Title) || dbKeyNames[resource.Title] > 0)
                    return false;

                resouceTitles.Add(resource.Title);
            }

            foreach (var dbColum in dbKeyNames.Keys)
            {
                if (!resouceTitles.Contains(dbColum))
                    return false;
            }

            #endregion テーブル設定内容チェック

            return true;
        }

        /// <summary>
        /// 終了処理
        /// </summary>
        /// <param name="title">リソースタイトル</param>
        /// <returns>TRUE：成功 / FALSE：失敗</returns>
        public async Task<bool> Finalize(string title)
        {
            // Each method opens and closes its own connection, so nothing is held between calls
            // and there is nothing to release; the result is always true.
            return await Task.Run(() =>
            {
                return true;
            });
        }

        /// <summary>
        /// テーブルの存在確認
        /// </summary>
        /// <param name="tableName">テーブル名</param>
        /// <returns></returns>
        public async Task<bool> IsExistedTable(string tableName)
        {
            // ReadOnly never creates the file, unlike the ReadWriteCreate mode used by Initialize.
            SqliteConnectionStringBuilder connectionStringBuilder = new SqliteConnectionStringBuilder()
            {
                DataSource = DBFilePath,
                Mode = SqliteOpenMode.ReadOnly,
                Cache = SqliteCacheMode.Private
            };

            bool result = false;
            using SqliteConnection db = new SqliteConnection(connectionStringBuilder.ConnectionString);
            await db.OpenAsync();

            var command = new SqliteCommand() { Connection = db };
            // EXISTS yields 1 or 0, so exactly one row comes back; only objects of type 'table'
            // count, so a view or index with the same name gives false.
            command.CommandText = "SELECT EXISTS ( SELECT 1 FROM sqlite_master WHERE type='table' AND name=@TABLE_NAME) AS TableExists";
            command.Parameters.AddWithValue("@TABLE_NAME", tableName);

            // Any error while querying leaves result at false.
            try
            {
                var reader = await command.ExecuteReaderAsync();

                if (await reader.ReadAsync())
                {
                    result = reader.GetInt32(0) == 1;
                }
            }
            catch
            {
            }
            finally
            {
                db.Close();
                command.Dispose();
            }

            return result;
        }

        /// <summary>
        /// 新規データ作成
        /// </summary>
        /// <param name="title">リソースタイトル</param>
        /// <param name="resourceLists">リソース リスト</param>
        /// <returns>TRUE：成功 / FALSE：失敗</returns>
        public async Task<bool> CreateData(string title, ResourceList resourceLists)
        {
            // An INSERT with no columns cannot be built, so an empty list is refused before
            // connecting.
            if (resourceLists.Data.Count == 0)
                return false;

            SqliteConnectionStringBuilder connectionStringBuilder = new SqliteConnectionStringBuilder()
            {
                DataSource = DBFilePath,
                Mode = SqliteOpenMode.ReadWrite,
                Cache = SqliteCacheMode.Private
            };

            using SqliteConnection db = new SqliteConnection(connectionStringBuilder.ConnectionString);
            await db.OpenAsync();

            SqliteCommand createCommand = new SqliteCommand()
            {
                Connection = db
            };

            StringBuilder columnNames = new StringBuilder();
            StringBuilder placeholders = new StringBuilder();

            // Column names and parameter names are built side by side, so the i-th column pairs
            // with @DATAi. Example: titles id and name give "INSERT INTO T (id, name) VALUES
            // (@DATA0, @DATA1)".
            for (int i = 0; i < resourceLists.Data.Count; i++)
            {

                columnNames.Append(resourceLists.Data[i].Title);
                placeholders.Append($"@DATA{i}");

                if (i < resourceLists.Data.Count - 1)
                {
                    columnNames.Append(", ");
                    placeholders.Append(", ");
                }
            }

            createCommand.CommandText = $"INSERT INTO {title} ({columnNames}) VALUES ({placeholders})";

            for (int i = 0; i < resourceLists.Data.Count; i++)
            {
                // Values are bound by the same indexes; the table name and column titles are part
                // of the SQL text, not parameters.
                createCommand.Parameters.AddWithValue($"@DATA{i}", resourceLists.Data[i].Data);
            }

            // A failed insert, such as one repeating an existing primary key, gives false instead
            // of an exception.
            try
            {
                await createCommand.ExecuteNonQueryAsync();
                return true;
            }
            catch (Exception)
            {
                return false;
            }
            finally
            {
                db.Close();
                createCommand.Dispose();
            }
        }

        /// <summary>
        /// データ更新
        /// </summary>
        /// <param name="title">リソースタイトル</param>
        /// <param name="particular">特定のデータ値</param>
        /// <param name="resourceLists">リソース リスト</param>
        /// <returns>TRUE：成功 / FALSE：失敗</returns>
        public async Task<bool> UpdateData(string title, ResourceList particular, ResourceList resourceLists)
        {
            // Both lists must be non-empty: without SET items the statement is invalid, and
            // without WHERE items every row would be updated.
            if (resourceLists.Data.Count == 0 || particular.Data.Count == 0)
                return false;

            SqliteConnectionStringBuilder connectionStringBuilder = new SqliteConnectionStringBuilder()
            {
                DataSource = DBFilePath,
                Mode = SqliteOpenMode.ReadWrite,
                Cache = SqliteCacheMode.Private
            };

            using SqliteConnection db = new SqliteConnection(connectionStringBuilder.ConnectionString);
            await db.OpenAsync();

            SqliteCommand updateCommand = new SqliteCommand()
            {
                Connection = db
            };

            StringBuilder setClause = new StringBuilder();
            StringBuilder whereClause = new StringBuilder();

            for (int i = 0; i < resourceLists.Data.Count; i++)
            {
                // SET and WHERE use different parameter prefixes, so the same column can appear in
                // both without a name clash. Example: setting name where id matches gives "UPDATE
                // T SET name = @RESOURCE0 WHERE id = @PARTICULAR0".
                setClause.Append(i == 0 ? " SET " : ", ");
                setClause.Append($"{resourceLists.Data[i].Title} = @RESOURCE{i}");
            }

            for (int i = 0; i < particular.Data.Count; i++)
            {
                whereClause.Append(i == 0 ? " WHERE " : " AND ");
                whereClause.Append($"{particular.Data[i].Title} = @PARTICULAR{i}");
            }

            updateCommand.CommandText = $"UPDATE {title}{setClause}{whereClause}";

            for (int i = 0; i < resourceLists.Data.Count; i++)
            {
                updateCommand.Parameters.AddWithValue($"@RESOURCE{i}", resourceLists.Data[i].Data);
            }

            for (int i = 0; i < particular.Data.Count; i++)
            {
                updateCommand.Parameters.AddWithValue($"@PARTICULAR{i}", particular.Data[i].Data);
            }

            try
            {
                // A statement that matches no rows still succeeds, so true means the statement
                // ran, not that a row changed.
                await updateCommand.ExecuteNonQueryAsync();
                return true;
            }
            catch (Exception)
            {
                return false;
            }
            finally
            {
                db.Close();
                updateCommand.Dispose();
            }
        }

        /// <summary>
        /// データ取得
        /// </summary>
        /// <param name="title">リソースタイトル</param>
        /// <param name="particular">特定のデータ値</param>
        /// <returns>検索結果をリストに格納して返します</returns>
        public async Task<List<ResourceList>> ReadData(string title, ResourceList particular)
        {
            SqliteConnectionStringBuilder connectionStringBuilder = new SqliteConnectionStringBuilder()
            {
                DataSource = DBFilePath,
                Mode = SqliteOpenMode.ReadOnly,
                Cache = SqliteCacheMode.Private
            };
            List<ResourceList> results = new List<ResourceList>();

            using SqliteConnection db = new SqliteConnection(connectionStringBuilder.ConnectionString);
            await db.OpenAsync();

            SqliteCommand selectCommand = new SqliteCommand()
            {
                Connection = db
            };

            StringBuilder whereClause = new StringBuilder();

            // An empty particular list produces no WHERE clause, so every row of the table is
            // returned.
            for (int i = 0; i < particular.Data.Count; i++)
            {
                whereClause.Append(i == 0 ? " WHERE " : " AND ");
                whereClause.Append($"{particular.Data[i].Title} = @PARTICULAR{i}");
            }

            selectCommand.CommandText = "SELECT * FROM " + title + whereClause.ToString();

            for (int i = 0; i < particular.Data.Count; i++)
            {
                selectCommand.Parameters.AddWithValue($"@PARTICULAR{i}", particular.Data[i].Data);
            }

            // Exceptions from the query are not caught here and reach the caller.
            SqliteDataReader reader = await selectCommand.ExecuteReaderAsync();

            while (reader.Read())
            {
                ResourceList resource = new ResourceList();

                // Each row becomes its own ResourceList of column-name/value pairs in table column
                // order; SQL NULL arrives as DBNull.Value, not null.
                for (int i = 0; i < reader.FieldCount; i++)
                {
                    resource.Data.Add(new ResourceList.Resource()
                    {
                        Title = reader.GetName(i),
                        Data = reader.GetValue(i)
                    });
                }

                results.Add(resource);
            }

            db.Close();

            return results;
        }

        /// <summary>
        /// 項目名の検索
        /// </summary>
        /// <param name="title">リソースタイトル</param>
        /// <returns></returns>
        public async Task<ResourceList> GetResourceTitle(string title)
        {
            SqliteConnectionStringBuilder connectionStringBuilder = new SqliteConnectionStringBuilder()
            {
                DataSource = DBFilePath,
                Mode = SqliteOpenMode.ReadOnly,
                Cache = SqliteCacheMode.Private
            };
            ResourceList resourceList = new ResourceList();

            using SqliteConnection db = new SqliteConnection(connectionStringBuilder.ConnectionString);
            await db.OpenAsync();

            var command = new SqliteCommand() { Connection = db, CommandText = "SELECT name FROM pragma_table_info(@TITLE)" };
            // A null title is passed as an empty string; a name with no matching table yields no
            // rows, so the result is an empty list rather than an error.
            command.Parameters.AddWithValue("@TITLE", title ?? string.Empty);
            SqliteDataReader reader = await command.ExecuteReaderAsync();

            while (reader.Read())
            {
                // Only Title is filled; each resource's Data is left unset.
                resourceList.Data.Add(new ResourceList.Resource() { Title = reader.GetString(0) });
            }

            command.Dispose();
            db.Close();

            return resourceList;
        }

        /// <summary>
        /// テーブルから項目情報を取得
        /// </summary>
        /// <param name="title"></param>
        /// <returns></returns>
        public async Task<ColumnList> GetColumnsInfo(string title)
        {
            SqliteConnectionStringBuilder connectionStringBuilder = new SqliteConnectionStringBuilder()
            {
                DataSource = DBFilePath,
                Mode = SqliteOpenMode.ReadOnly,
                Cache = SqliteCacheMode.Private
            };
            ColumnList columnList = new ColumnList();

            using SqliteConnection db = new SqliteConnection(connectionStringBuilder.ConnectionString);
            await db.OpenAsync();

            var command = new SqliteCommand() { Connection = db, CommandText = "PRAGMA table_info(" + title + ")" };
            var reader = await command.ExecuteReaderAsync();

            while (reader.Read())
            {
                // type is the declared type text exactly as written when the table was created,
                // for example INTEGER or TEXT.
                string type = $"{reader.GetValue(2)}";

                object? dataValue;

                //デフォルト値取得
                if (reader.IsDBNull(4))
                {
                    dataValue = null;
                }
                else
                {
                    // Matching is exact and case-sensitive, so a declared type such as INTEGER or
                    // text falls to the default branch and keeps whatever GetValue returns.
                    switch (type)
                    {
                        case "INT":
                            dataValue = reader.GetInt32(4);
                            break;
                        case "DOUBLE":
                            dataValue = reader.GetDouble(4);
                            break;
                        // dflt_value holds the text of the default expression, so a text default
                        // keeps its own quotes; UpdateResource writes such defaults back without
                        // adding quotes for that reason.
                        case "TEXT":
                            dataValue = reader.GetString(4);
                            break;
                        case "CHAR":
                            dataValue = reader.GetString(4);
                            break;
                        case "VARCHAR":
                            dataValue = reader.GetString(4);
                            break;
                        case "REAL":
                            dataValue = reader.GetDouble(4);
                            break;
                        case "FLOAT":
                            dataValue = reader.GetDouble(4);
                            break;
                        default:
                            dataValue = reader.GetValue(4);
                            break;
                    }
                }

                // notnull and pk come back from SQLite as 64-bit integers, which the casts to long
                // match; pk keeps the key position, which UpdateResource tests with > 0.
                columnList.Data.Add(new ColumnList.Column()
                {
                    cid = reader.GetValue(0),
                    title = $"{reader.GetValue(1)}",
                    dataType = type,
                    notnull = (long)reader.GetValue(3),
                    default_value = dataValue,
                    primary_key = (long)reader.GetValue(5)
                });
            }

            command.Dispose();
            db.Close();

            return columnList;
        }

        /// <summary>
        /// 列の重複確認
        /// </summary>
        /// <param name="originalColumnList">元リソースリスト</param>
        /// <param name="addColumnList">更新用リソースリスト</param>
        /// <returns></returns>
        public static bool IsContainedColumn(ColumnList originalColumnList, ResourceList addColumnList)
        {
            // Column titles are compared with resource titles by ordinal string equality; the
            // first match returns true, and an empty list on either side returns false.
            for (int i = 0; i < originalColumnList.Data.Count; i++)
            {
                for (int o = 0; o < addColumnList.Data.Count; o++)
                {
                    if (originalColumnList.Data[i].title == addColumnList.Data[o].Title)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// データベースのリソースを更新する
        /// </summary>
        /// <param name="title">リソースタイトル</param>
        /// <param name="DropResouceLists">削除用リソースリスト</param>
        /// <param name="AddResourceListsPrimary">追加用プライマリーリソースリスト</param>
        /// <param name="AddResourceListData">追加用リソースリスト</param>
        /// <returns>リソースが追加できない場合、FALSE：失敗。</returns>
        /// <remarks>リソース削除処理も追加しています</remarks>
        public async Task<bool> UpdateResource(string title, ResourceList DropResouceLists, ResourceList AddResourceListsPrimary, ResourceList AddResourceListData)
        {
            SqliteConnectionStringBuilder connectionStringBuilder = new SqliteConnectionStringBuilder()
            {
                DataSource = DBFilePath,
                Mode = SqliteOpenMode.ReadWrite,
                Cache = SqliteCacheMode.Private
            };

            // The current schema is read through GetColumnsInfo's own connection before this
            // method opens one.
            ColumnList columnList = GetColumnsInfo(title).Result;

            // If any added name already exists as a column, the whole change is refused before
            // anything is written.
            if (IsContainedColumn(columnList, AddResourceListsPrimary) || IsContainedColumn(columnList, AddResourceListData))
            {
                return false;
            }

            // A non-empty drop list is refused only when none of its names exist; once one
            // matches, names that match no column are ignored. An empty drop list passes.
            if (!IsContainedColumn(columnList, DropResouceLists))
                if (0 < DropResouceLists.Data.Count)
                    return false;

            using SqliteConnection db = new SqliteConnection(connectionStringBuilder.ConnectionString);
            await db.OpenAsync();

            var command = new SqliteCommand() { Connection = db };

            #region 重複カラム排除

            // Walking backwards keeps the indexes of unvisited entries valid after a removal, and
            // break stops after the first match. A dropped key column also leaves the key, because
            // the key list is built later from the columns that remain.
            for (int i = columnList.Data.Count - 1; i >= 0; i--)
            {
                for (int o = 0; o < DropResouceLists.Data.Count; o++)
                {
                    if (columnList.Data[i].title == DropResouceLists.Data[o].Title)
                    {
                        columnList.Data.Remove(columnList.Data[i]);
                        break;
                    }
                }
            }

            #endregion 重複カラム排除

            //カラム指定文作成
            var columns = new StringBuilder();

            // columns lists the kept names in table order and serves both copy steps, so added
            // columns get only their defaults or NULL. Example: kept id and name give "id,name".
            for (int i = 0; i < columnList.Data.Count; i++)
            {
                columns.Append(i != 0 ? "," + columnList.Data[i].title : columnList.Data[i].title);
            }

            //プライマリーキー
            var primaryKeys = new StringBuilder();

            //テーブル作成用文章
            StringBuilder tmpStringBuilder = new StringBuilder();

            #region ツールタイプへのリソース作成

            // Each kept column is declared again from its schema row, with NOT NULL when notnull
            // is 1 and any default written back.
            for (int i = 0; i < columnList.Data.Count; i++)
            {
                ColumnList.Column t = columnList.Data[i];

                //カラム情報
                tmpStringBuilder.Append(i == 0 ? t.title + " " + t.dataType : "," + t.title + " " + t.dataType);
                if (t.notnull == 1)
                {
                    tmpStringBuilder.Append(" NOT NULL");
                }

                //デフォルト値設定
                if (t.default_value != null)
                {
                    tmpStringBuilder.Append(" DEFAULT ");
                    // Branches are tested in order against the declared type, ignoring case: INT
                    // first, then REAL/DOUB/FLOA, then TEXT/CHAR/CLOB, then BLOB. Example: BIGINT
                    // takes the first branch and VARCHAR(20) the third.
                    if (t.dataType.ToString().Contains("INT", StringComparison.OrdinalIgnoreCase))
                    {
                        tmpStringBuilder.Append($"{t.default_value}");
                    }
                    else if (t.dataType.ToString().Contains("REAL", StringComparison.OrdinalIgnoreCase) ||
                                t.dataType.ToString().Contains("DOUB", StringComparison.OrdinalIgnoreCase) ||
                                t.dataType.ToString().Contains("FLOA", StringComparison.OrdinalIgnoreCase))
                    {
                        Convert.ToDouble(t.default_value);
                        tmpStringBuilder.Append($"{t.default_value}");
                    }
                    else if (t.dataType.ToString().Contains("TEXT", StringComparison.OrdinalIgnoreCase) ||
                                t.dataType.ToString().Contains("CHAR", StringComparison.OrdinalIgnoreCase) ||
                                t.dataType.ToString().Contains("CLOB", StringComparison.OrdinalIgnoreCase))
                    {
                        tmpStringBuilder.Append($"{t.default_value}");
                    }
                    else if (t.dataType.ToString().Contains("BLOB", StringComparison.OrdinalIgnoreCase))
                    {
                        tmpStringBuilder.Append($"{t.default_value}");
                    }
                    else if (t.dataType.ToString().Contains("NULL", StringComparison.OrdinalIgnoreCase))
                    {
                        tmpStringBuilder.Append("NULL");
                    }
                }

                //プライマリーキー
                if (t.primary_key > 0)
                {
                    // Existing key names are gathered in column order as the columns are visited.
                    primaryKeys.Append((primaryKeys.Length != 0 ? "," : "") + $"{t.title}");
                }
            }
            // baseStringBuilder is the same object as tmpStringBuilder, not a copy.
            StringBuilder baseStringBuilder = tmpStringBuilder;
            #endregion ツールタイプへのリソース作成

            #region アドオン リソースリスト カラム作成

            StringBuilder addResouceLists = new StringBuilder();
            // The definitions are copied before the PRIMARY KEY clause is appended, so the
            // temporary table gets the old key while the rebuilt table gets only the combined key
            // added at the end.
            addResouceLists.Append(baseStringBuilder);

            if (primaryKeys.Length != 0)
            {
                baseStringBuilder.Append($", PRIMARY KEY({primaryKeys})");
            }

            // Plain columns come before new primary columns, and both take defaults quoted the
            // same way Initialize quotes them.
            for (int i = 0; i < AddResourceListData.Data.Count; i++)
            {
                ResourceList.Resource res = AddResourceListData.Data[i];
                addResouceLists.Append($",{res.Title}  {res.DataType}");

                if (res.Data != null)
                {
                    addResouceLists.Append($" DEFAULT ");
                    addResouceLists.Append(res.Data.GetType() == typeof(string) ? $"'{res.Data.ToString()?.Replace("'", "''")}'" : $"{res.Data}");
                }
            }

            for (int i = 0; i < AddResourceListsPrimary.Data.Count; i++)
            {
                ResourceList.Resource res = AddResourceListsPrimary.Data[i];
                addResouceLists.Append($",{res.Title} {res.DataType}");

                if (res.Data != null)
                {
                    addResouceLists.Append($" DEFAULT ");
                    addResouceLists.Append(res.Data.GetType() == typeof(string) ? $"'{res.Data.ToString()?.Replace("'", "''")}'" : $"{res.Data}");
                }

                // New key names follow the existing ones. Example: existing key id plus new
                // primary slot gives PRIMARY KEY(id,slot).
                primaryKeys.Append((primaryKeys.Length != 0 ? "," : "") + $"{res.Title}");
            }

            #endregion アドオン リソースリスト カラム作成

            #region プライマリーキー リソース作成

            if (primaryKeys.Length != 0)
            {
                addResouceLists.Append($", PRIMARY KEY({primaryKeys})");
            }

            #endregion プライマリーキー リソース作成

            //各リソース解体及びテーブル再構築
            command.CommandText = $"CREATE TABLE temp_table({baseStringBuilder}); INSERT INTO temp_table({columns}) SELECT {columns} FROM {title}; DROP TABLE {title}; CREATE TABLE {title}({addResouceLists}); INSERT INTO {title}({columns}) SELECT {columns} FROM temp_table; DROP TABLE temp_table; ";
            // The script copies the kept columns into temp_table, drops the table, recreates it
            // with the added columns, copies the data back and drops temp_table. The statements
            // run in order in one call, and any exception reaches the caller.
            await command.ExecuteNonQueryAsync();

            command.Dispose();
            db.Close();

            return true;
        }

        /// <summary>
        /// ドキュメント用データ更新処理
        /// </summary>
        /// <param name="title">タイトル</param>
        /// <param name="particular">検索要素</param>
        /// <param name="resourceLists">リソース</param>
        /// <returns></returns>
        public async Task<bool> UpdateData(string title, ResourceList particular, JsonResourceList resourceLists)
        {
            SqliteConnectionStringBuilder connectionStringBuilder = new SqliteConnectionStringBuilder()
            {
                DataSource = DBFilePath,
                Mode = SqliteOpenMode.ReadWrite,
                Cache = SqliteCacheMode.Private
            };

            using SqliteConnection db = new SqliteConnection(connectionStringBuilder.ConnectionString);
            await db.OpenAsync();

            SqliteCommand updateCommand = new SqliteCommand()
            {
                Connection = db
            };

            StringBuilder whereClause = new StringBuilder();

            int i;
            // The WHERE text is built once and reused in every UPDATE, with each
            // @PARTICULAR_DATAi bound once for all statements.
            for (i = 0; i < particular.Data.Count; i++)
            {
                whereClause.Append(i == 0 ? " WHERE " : " AND ");
                whereClause.Append($"{particular.Data[i].Title} = @PARTICULAR_DATA{i}");
            }

            StringBuilder sql = new StringBuilder();

            // One UPDATE per resource is appended to a single script; each replaces its Title
            // column with json_set of that column at path $.SubTitle. Example in the last branch
            // with Title Settings, SubTitle port and key id: "UPDATE T SET Settings =
            // json_set(Settings, '$.port', @RESOURCE_DATA0)  WHERE id = @PARTICULAR_DATA0;".
            for (i = 0; i < resourceLists.Data.Count; i++)
            {
                string updateSql = string.Empty;

                //json型データ
                if (resourceLists.Data[i].Data?.ToString()?.IsJson<JToken>() == true)
                {
                    // Text that the IsJson check accepts is wrapped in json(), so it is stored as
                    // nested JSON rather than as a quoted string.
                    updateSql = $"{resourceLists.Data[i].Title} = json_set({resourceLists.Data[i].Title}, '$.{resourceLists.Data[i].SubTitle}', json(@RESOURCE_DATA{i}))";
                }
                //BOOL型データ
                else if (resourceLists.Data[i].Data is bool)
                {
                    // A bool prints as True or False, so it is lower-cased to give JSON true or
                    // false inside json().
                    updateSql = $"{resourceLists.Data[i].Title} = json_set({resourceLists.Data[i].Title}, '$.{resourceLists.Data[i].SubTitle}', json(\"{resourceLists.Data[i].Data?.ToString()?.ToLower()}\"))";
                }
                //値型データ
                else
                {
                    // Other values are bound as plain parameters, and json_set stores them as a
                    // JSON string or number according to their SQL type.
                    updateSql = $"{resourceLists.Data[i].Title} = json_set({resourceLists.Data[i].Title}, '$.{resourceLists.Data[i].SubTitle}', @RESOURCE_DATA{i})";
                }

                sql.Append($"UPDATE {title} SET {updateSql} {whereClause};");
            }

            updateCommand.CommandText = sql.ToString();

            for (i = 0; i < particular.Data.Count; i++)
            {
                updateCommand.Parameters.AddWithValue($"@PARTICULAR_DATA{i}", particular.Data[i].Data);
            }

            for (i = 0; i < resourceLists.Data.Count; i++)
            {
                object? data = resourceLists.Data[i].Data;

                // This repeats the test above, so the parameters that feed json() receive the text
                // form.
                if (data?.ToString()?.IsJson<JToken>() == true)
                    updateCommand.Parameters.AddWithValue($"@RESOURCE_DATA{i}", data.ToString());
                else
                    updateCommand.Parameters.AddWithValue($"@RESOURCE_DATA{i}", data);
            }

            try
            {
                await updateCommand.ExecuteNonQueryAsync();
            }
            catch (Exception)
            {
                // A failed update is reported as false.
                return false;
            }

            db.Close();

            // The result does not report whether any row matched.
            return true;
        }

        /// <summary>
        /// リソースから指定データを削除する
        /// </summary>
        /// <param name="title">リソースタイトル</param>
        /// <param name="particular">特定のデータ値</param>
        /// <returns></returns>
        public async Task<bool> DeleteData(string title, ResourceList particular)
        {
            // An empty condition list is refused, so this method never issues a DELETE without
            // WHERE, which would clear the table.
            if (particular.Data.Count == 0)
                return false;

            SqliteConnectionStringBuilder connectionStringBuilder = new SqliteConnectionStringBuilder()
            {
                DataSource = DBFilePath,
                Mode = SqliteOpenMode.ReadWrite,
                Cache = SqliteCacheMode.Private
            };

            using SqliteConnection db = new SqliteConnection(connectionStringBuilder.ConnectionString);
            await db.OpenAsync();

            SqliteCommand deleteCommand = new SqliteCommand()
            {
                Connection = db
            };

            StringBuilder sb = new StringBuilder();

            // Example: keys id and slot give "DELETE FROM T WHERE id = @DATA0 AND slot = @DATA1".
            for (int i = 0; i < particular.Data.Count; i++)
            {
                sb.Append(i == 0 ? " WHERE " : " AND ");
                sb.Append($"{particular.Data[i].Title} = @DATA{i}");
            }

            deleteCommand.CommandText = $"DELETE FROM {title}{sb}";

            for (int i = 0; i < particular.Data.Count; i++)
            {
                deleteCommand.Parameters.AddWithValue($"@DATA{i}", particular.Data[i].Data);
            }

            // Unlike CreateData, errors are not caught here and reach the caller; deleting no rows
            // still returns true.
            await deleteCommand.ExecuteNonQueryAsync();

            db.Close();

            return true;
        }

        #endregion Method

        #region ColumnList

        /// <summary>
        /// 列情報のリスト
        /// </summary>
        public class ColumnList
        {
            /// <summary>
            /// 列のリスト
            /// </summary>
            public readonly List<Column> Data = new List<Column>();

            /// <summary>
            /// 列情報
            /// </summary>
            public class Column
            {
                public object cid;
                public string title = string.Empty;
                public string dataType = string.Empty;
                /// <summary>
                /// 1 when the column is declared NOT NULL, otherwise 0; UpdateResource tests for 1.
                /// </summary>
                public long? notnull;
                /// <summary>
                /// Default as read by GetColumnsInfo: null when none is declared, otherwise typed
                /// by its declared-type switch.
                /// </summary>
                public object? default_value;
                /// <summary>
                /// 0 for non-key columns, otherwise the 1-based position in the primary key.
                /// </summary>
                public long? primary_key;
            }
        }

        #endregion ColumnList
    }
}
