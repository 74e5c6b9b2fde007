/*
 * Tells the SQLite accessor where its database lives: SQLiteData.db inside the localdata folder,
 * beside the dlls folder.
 */
using BrivaVo.ConnectHub3.Core.LocalResource.SQLiteAccessor;
using System;
using System.IO;


namespace BrivaVo.ConnectHub3.Maui.Models.Initializer
{
	class SQLiteAccessorInitializer : ISQLiteAccessorInitializer
	{
		public string GetFolderPath()
		{
			return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BrivaVo Connect/localdata");
		}
		public string GetDBFileName()
		{
			return "SQLiteData.db";
		}
	}
}
