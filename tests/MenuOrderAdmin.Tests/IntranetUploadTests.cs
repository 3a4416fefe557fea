/*
 * Runs CExcelReader.UploadToIntranetDB against a TdsServer that each test instance starts on a
 * free loopback port, with the configuration's DBServerName pointed at it. Upload loads the week
 * from the test workbook and returns both the collected log and the upload result. The tests also
 * read the Lunch table over their own connection to check what was stored. Dispose shuts the
 * server down after each test.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using Xunit;

namespace MenuOrderAdmin.Tests
{
	/// <summary>
	/// The upload to the intranet database, against the SQL Server stand-in in stubs/SqlServer.
	/// </summary>
	public class IntranetUploadTests : IDisposable
	{
		private SqlServerStub.TdsServer m_Server;
		private CLunchConfiguration m_Config = new CLunchConfiguration();

		public IntranetUploadTests()
		{
			int port = TestData.FreePort();
			m_Server = new SqlServerStub.TdsServer(port);
			m_Server.Start();
			// A SQL Server connection string takes the port after a comma.
			m_Config.DBServerName = "127.0.0.1," + port;
			m_Config.DBName = "Intranet";
			m_Config.DBUserName = "kantine";
			m_Config.DBPass = "geheim";
		}

		public void Dispose()
		{
			m_Server.Dispose();
		}

		private string ConnectionString
		{
			// Built by hand with the same credentials as the configuration, so the test can
			// prepare and read the database without going through the reader.
			get { return "server=" + m_Config.DBServerName + "; user=kantine; pwd=geheim; database=Intranet;"; }
		}

		private List<string> Upload(CLunchConfiguration p_Config, out bool p_Result)
		{
			List<string> log = new List<string>();
			CExcelReader reader = TestData.Reader(p_Config, log);
			reader.LoadData(TestData.WorkbookFile);
			p_Result = reader.UploadToIntranetDB();
			return log;
		}

		[Fact]
		public void UploadWeekToIntranetDB()
		{
			using (SqlConnection connection = new SqlConnection(ConnectionString))
			{
				connection.Open();
				// Runs Lunch.sql from the output folder before the first upload, so the Lunch
				// table exists for the reader to write to.
				new SqlCommand(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", "Lunch.sql")), connection).ExecuteNonQuery();
			}
			bool result;

			List<string> log = Upload(m_Config, out result);
			Assert.True(result);
			Assert.Equal(new[] { "Aktualisiere Intranet...", "5 Datensätze geschrieben" }, log);
			// dieselbe Woche noch einmal: ersetzt ihre Zeilen
			log = Upload(m_Config, out result);
			Assert.True(result);
			Assert.Contains("5 Datensätze geschrieben", log);

			// Reading the rows back checks the stored days and texts, not just the logged count.
			DataTable lunch = new DataTable();
			using (SqlConnection connection = new SqlConnection(ConnectionString))
				new SqlDataAdapter("SELECT * FROM Lunch", connection).Fill(lunch);
			Assert.Equal(5, lunch.Rows.Count);
			for (int i = 0; i < 5; i++)
				Assert.Equal(TestData.Monday.AddDays(i), lunch.Rows[i]["LunchDay"]);
			Assert.Equal("Wiener Schnitzel mit Pommes frites", lunch.Rows[0]["Menu1"]);
			Assert.Equal("Gemüselasagne mit Salat", lunch.Rows[0]["Menu2"]);
			Assert.Equal("Kartoffelsuppe mit Würstchen", lunch.Rows[4]["Menu2"]);
		}

		[Fact]
		public void UploadToIntranetDBWithoutAServer()
		{
			bool result;
			// A fresh free port has nothing listening, so the connection fails. The error is the
			// second log line, after the opening message.
			m_Config.DBServerName = "127.0.0.1," + TestData.FreePort();
			List<string> log = Upload(m_Config, out result);
			Assert.False(result);
			Assert.StartsWith("Fehler beim Verbinden mit der Datenbank", log[1]);

			// With an empty server name the upload returns false and logs nothing at all.
			m_Config.DBServerName = "";
			Assert.Empty(Upload(m_Config, out result));
			Assert.False(result);
		}
	}
}
