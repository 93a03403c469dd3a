using System;
using System.Data.SQLite;
using System.IO;

namespace PRIVIVAN.Tests
{
	/// <summary>A temporary database built from the shipped Schema.sql plus some rows (the vehicle tests link this file too); deleted when the tests end</summary>
	static class SchemaDb
	{
		/// <summary>Creates the database and returns its connection string</summary>
		public static string Create(string rows)
		{
			string path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".db3");
			EventHandler delete = (s, e) => File.Delete(path);
			AppDomain.CurrentDomain.ProcessExit += delete;
			AppDomain.CurrentDomain.DomainUnload += delete;
			string connectionString = "Data Source=" + path + ";Version=3;";
			using (var c = new SQLiteConnection(connectionString))
			{
				c.Open();
				var cmd = c.CreateCommand();
				cmd.CommandText = File.ReadAllText("Schema.sql") + rows;
				cmd.ExecuteNonQuery();
			}
			return connectionString;
		}
	}
}
