using System.IO;
using NLog;
using PRIVIVAN.Data;
using Xunit;

namespace PRIVIVAN.Tests
{
	public class SmokeTests
	{
		[Fact]
		public void OpensDatabaseBuiltFromSchema()
		{
			string path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".db3");
			using (var c = new System.Data.SQLite.SQLiteConnection("Data Source=" + path + ";Version=3;"))
			{
				c.Open();
				var cmd = c.CreateCommand();
				cmd.CommandText = File.ReadAllText("Schema.sql") + "INSERT INTO Language(TagName,TagString,Description) VALUES('A','a','b');";
				cmd.ExecuteNonQuery();
			}
			IDataLayer dl = DataLayer.Create<Brivetia_EFI_DataLayer_DB3>(LogManager.GetLogger("t"), "Data Source=" + path + ";Version=3;", null, "en-US", "metric");
			Assert.Equal("a", dl.GetDescriptionByTagName("A", "x"));
		}
	}
}
