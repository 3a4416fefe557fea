/*
 * Tests the web-service jobs against a LunchWebService.Server that each test instance starts on a
 * free loopback port. The server has a known password and a temporary data folder holding its
 * Config.xml. Menus go up through CExcelReader.UploadToWebService and are read back through
 * MenuOrderWebService. Failures show as a false or null result with the server's answer in
 * LastError; for example, LoadFixMenus returns null on a bad login. MailGenerator is checked by
 * capturing the file path it prints to the console and reading that file. Dispose stops the server
 * and deletes the data folder.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using MenuOrderAdmin.Business;
using Xunit;

namespace MenuOrderAdmin.Tests
{
	/// <summary>
	/// The jobs that talk to the ordering web service, against the stand-in in stubs/LunchWebService.
	/// </summary>
	public class WebServiceTests : IDisposable
	{
		private const string m_Password = "Kantine";
		/// <summary>
		/// One GUID-named folder per test instance keeps the server's files apart between tests.
		/// </summary>
		private string m_DataFolder = Path.Combine(Path.GetTempPath(), "MenuOrderAdmin.Tests", Guid.NewGuid().ToString("N"));
		private LunchWebService.Server m_Server;
		private string m_URL;

		public WebServiceTests()
		{
			Directory.CreateDirectory(m_DataFolder);
			// The service's own settings, which FetchTheServiceConfiguration reads back through
			// GetConfig.
			File.WriteAllText(Path.Combine(m_DataFolder, "Config.xml"),
				"<Config><OrderMail>bestellung@kantine.example</OrderMail><OrderHourFrom>13</OrderHourFrom><OrderHourTo>9</OrderHourTo></Config>");
			int port = TestData.FreePort();
			// The same base URL is expected in the generated mail's image links.
			m_URL = "http://127.0.0.1:" + port + "/Demo";
			m_Server = new LunchWebService.Server(port, m_Password, m_DataFolder);
			m_Server.Start();
		}

		public void Dispose()
		{
			m_Server.Dispose();
			Directory.Delete(m_DataFolder, true);
		}

		private MenuOrderWebService Service(string p_Password)
		{
			MenuOrderWebService webService = new MenuOrderWebService();
			webService.URL = m_URL;
			webService.Password = p_Password;
			return webService;
		}

		/// <summary>
		/// Uploads the week the way the application does, with the given password, and returns the
		/// collected log.
		/// </summary>
		private List<string> UploadWeek(string p_Password)
		{
			CLunchConfiguration config = new CLunchConfiguration();
			config.WebServiceURL = m_URL;
			config.WebServicePassword = p_Password;
			List<string> log = new List<string>();
			CExcelReader reader = TestData.Reader(config, log);
			reader.LoadData(TestData.WorkbookFile);
			reader.UploadToWebService();
			return log;
		}

		[Fact]
		public void UploadWeekToWebService()
		{
			List<string> log = UploadWeek(m_Password);

			// Success is reported as the last log message.
			Assert.Equal("WebService erfolgreich aktualisiert.", log[log.Count - 1]);
			CLunchDayItem monday = Service(m_Password).GetLunch(TestData.Monday);
			Assert.Equal(2, monday.LunchItems.Count);
			Assert.Equal("Menu1", monday.LunchItems[0].MenuId);
			Assert.Equal("Menü 1", monday.LunchItems[0].MenuName);
			Assert.Equal("Wiener Schnitzel mit Pommes frites", monday.LunchItems[0].MenuDesc);
			Assert.Equal(1, monday.LunchItems[0].TrafficLight);
			Assert.Equal("Gemüselasagne mit Salat", monday.LunchItems[1].MenuDesc);
			Assert.Equal(TestData.Monday, monday.LunchItems[1].LunchDay);
			// The second menu of the third day has an empty traffic-light cell in the workbook, so
			// the service returns null for it.
			Assert.Null(Service(m_Password).GetLunch(TestData.Monday.AddDays(2)).LunchItems[1].TrafficLight);
		}

		[Fact]
		public void UploadWithAWrongPasswordLogsTheServersAnswer()
		{
			List<string> log = UploadWeek("falsch");

			// A rejected login logs the server's answer, the success message is never logged, and
			// nothing is stored, so the day stays empty.
			Assert.Contains("Fehler beim Uploaden des Speiseplans. Serverantwort: invalid login", log);
			Assert.DoesNotContain("WebService erfolgreich aktualisiert.", log);
			Assert.Empty(Service(m_Password).GetLunch(TestData.Monday).LunchItems);
		}

		/// <summary>
		/// Returns the mail's contents. GenerateMail writes the mail to a file and prints the
		/// file's path to Console.Out. The console is redirected to a StringWriter and restored in
		/// finally, even if generation throws.
		/// </summary>
		private string GenerateMail(CLunchConfiguration p_Config, bool p_GenerateBody)
		{
			MenuOrderWebService webService = Service(m_Password);
			CLunchDayItem lunchDay = webService.GetLunch(TestData.Monday);
			MailGenerator generator = new MailGenerator(p_Config, webService);
			generator.GenerateBody = p_GenerateBody;
			TextWriter oldOut = Console.Out;
			StringWriter output = new StringWriter();
			Console.SetOut(output);
			try
			{
				generator.GenerateMail(lunchDay);
			}
			finally
			{
				Console.SetOut(oldOut);
			}
			return File.ReadAllText(output.ToString().Trim());
		}

		[Fact]
		public void OrderMailForADay()
		{
			MenuOrderWebService webService = Service(m_Password);
			// Added with sort values 1 and 0, so Menu1 comes before Menu2 in the voting options,
			// followed by the fix menu. Only Menu1 gets a traffic light.
			Assert.True(webService.AddMenu(TestData.Monday, 1, "Menü 2", "Menu2", "Gemüselasagne", null));
			Assert.True(webService.AddMenu(TestData.Monday, 0, "Menü 1", "Menu1", "Schnitzel", 2));
			Assert.True(webService.AddFixMenu("Salat", "Salatteller", 5));
			CLunchConfiguration config = new CLunchConfiguration();
			config.MailRecipients = "alle@firma.example";
			config.MailBCCRecipients = "chef@firma.example";
			config.MailSender = "kantine@firma.example";
			config.MailExpiryHour = 10;

			// The subject's day name and date follow the thread culture, so de-DE is pinned for
			// both mails.
			CultureInfo oldCulture = Thread.CurrentThread.CurrentCulture;
			Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
			string mail, priorDayMail;
			try
			{
				mail = GenerateMail(config, true);
				// A MailDayOffset of -1 moves the expiry to the day before, still at hour 10.
				// GenerateBody false drops the Body part from the mailto links.
				config.MailDayOffset = -1;
				priorDayMail = GenerateMail(config, false);
			}
			finally
			{
				Thread.CurrentThread.CurrentCulture = oldCulture;
			}

			Assert.Contains("To: alle@firma.example\r\n", mail);
			Assert.Contains("Bcc: chef@firma.example\r\n", mail);
			Assert.Contains("Subject: Essensbestellung für Montag, 03.06.2030\r\n", mail);
			Assert.Contains("X-Voting-Options: Menu1;Menu2;Salat\r\n", mail);
			Assert.Contains("Expiry-Date: Mon, 03 Jun 2030 10:00:00\r\n", mail);
			Assert.Contains("Expiry-Date: Sun, 02 Jun 2030 10:00:00\r\n", priorDayMail);
			// Non-ASCII text is written as numeric HTML entities, and a traffic light becomes an
			// image named after its value. Only Menu1 has one, which is why there is a single img
			// tag.
			Assert.Contains("<b>Men&#252; 1</b><br/>Schnitzel&nbsp;<img src=\"" + m_URL + "/images/TrafficLight2.png\"/>", mail);
			Assert.Contains("<b>Men&#252; 2</b><br/>Gem&#252;selasagne<br/>", mail);
			Assert.Contains("<b>Salatteller</b><br/>", mail);
			Assert.Single(Regex.Matches(mail, "<img "));
			// There is one mailto link per orderable item: the two menus plus the fix menu.
			Assert.Equal(3, Regex.Matches(mail, "href=\"mailto:kantine@firma.example\\?subject=").Count);
			Assert.Contains("subject=Salat:%20Essensbestellung%2003.06.2030&amp;Body=Hiermit%20bestelle", mail);
			Assert.DoesNotContain("Body=", priorDayMail);
			Assert.Contains("subject=Menu1:%20Essensbestellung%2003.06.2030\"", priorDayMail);
		}

		[Fact]
		public void ManageFixMenus()
		{
			MenuOrderWebService webService = Service(m_Password);

			Assert.True(webService.AddFixMenu("Salat", "Salatteller groß", 3));
			DataTable fixMenus = webService.LoadFixMenus();
			Assert.Equal("", webService.LastError);
			Assert.Single(fixMenus.Rows);
			Assert.Equal("Salatteller groß", fixMenus.Rows[0]["MenuName"]);
			// SortOrder comes back as a short, so the expected value must be cast to match.
			Assert.Equal((short)3, fixMenus.Rows[0]["SortOrder"]);

			Assert.True(webService.DeleteFixMenu("Salat"));
			Assert.Empty(webService.LoadFixMenus().Rows);

			MenuOrderWebService wrongLogin = Service("falsch");
			// A wrong password gives null, and the server's answer is left in LastError.
			Assert.Null(wrongLogin.LoadFixMenus());
			Assert.Equal("invalid login", wrongLogin.LastError);
		}

		[Fact]
		public void FetchTheServiceConfiguration()
		{
			MenuOrderWebService webService = Service(m_Password);

			LunchSvcConfig withoutImport = webService.GetConfig();
			Assert.Equal("", webService.LastError);
			Assert.Equal("bestellung@kantine.example", withoutImport.OrderMail);
			Assert.Equal(13, withoutImport.OrderHourFrom);
			Assert.Equal(9, withoutImport.OrderHourTo);
			// With no Import.xml in the data folder, ImportXml is null.
			Assert.Null(withoutImport.ImportXml);

			// auf dem Webserver liegt die Datei in ISO-8859-1
			File.WriteAllText(Path.Combine(m_DataFolder, "Import.xml"), TestData.Layout("B2"), Encoding.GetEncoding("iso-8859-1"));
			// The layout contains umlauts, so this match shows the client decodes the Latin-1 file
			// correctly.
			Assert.Equal(TestData.Layout("B2"), webService.GetConfig().ImportXml);
		}

		[Fact]
		public void DeleteMenusFromToday()
		{
			MenuOrderWebService webService = Service(m_Password);
			webService.AddMenu(DateTime.Today.AddDays(-1), 0, "Menü 1", "Menu1", "Gestern", null);
			webService.AddMenu(DateTime.Today, 0, "Menü 1", "Menu1", "Heute", null);
			webService.AddMenu(DateTime.Today.AddDays(7), 0, "Menü 1", "Menu1", "Nächste Woche", null);

			// DeleteFromDate removes the given day and every later day, but keeps earlier ones.
			Assert.True(webService.DeleteFromDate(DateTime.Today));

			Assert.Single(webService.GetLunch(DateTime.Today.AddDays(-1)).LunchItems);
			Assert.Empty(webService.GetLunch(DateTime.Today).LunchItems);
			Assert.Empty(webService.GetLunch(DateTime.Today.AddDays(7)).LunchItems);
		}
	}
}
