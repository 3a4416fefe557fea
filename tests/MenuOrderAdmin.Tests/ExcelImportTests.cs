/*
 * Drives CExcelReader.LoadData over the shared test workbook with layouts built by TestData. Some
 * tests check the TblLunch rows and the messages raised through OnLogMessage. Others check the
 * failures for a start date that is not a Monday and for a missing file. One test reads a start
 * date stored as text under a fixed culture. The last test feeds CImportSettings.LoadFromString
 * layouts that lack a day count or any menu.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using MenuOrderAdmin.Business;
using Xunit;

namespace MenuOrderAdmin.Tests
{
	public class ExcelImportTests
	{
		[Fact]
		public void LoadDataReadsTheWeek()
		{
			List<string> log = new List<string>();
			CExcelReader reader = TestData.Reader(new CLunchConfiguration(), log);
			// ShowDetails makes the reader log each value it reads as "Id: value", and the log
			// assertions at the end of this test depend on that.
			reader.ShowDetails = true;

			reader.LoadData(TestData.WorkbookFile);

			// The default layout's DayCount of 5 gives one row per day, in order, starting on the
			// Monday.
			Assert.Equal(5, reader.TblLunch.Rows.Count);
			for (int i = 0; i < 5; i++)
				Assert.Equal(TestData.Monday.AddDays(i), reader.TblLunch.Rows[i]["LunchDay"]);
			Assert.Equal("Wiener Schnitzel mit Pommes frites", reader.TblLunch.Rows[0]["Menu1"]);
			Assert.Equal(1, reader.TblLunch.Rows[0]["Menu1TL"]);
			Assert.Equal("Gemüselasagne mit Salat", reader.TblLunch.Rows[0]["Menu2"]);
			Assert.Equal(2, reader.TblLunch.Rows[0]["Menu2TL"]);
			Assert.Equal("Kartoffelsuppe mit Würstchen", reader.TblLunch.Rows[4]["Menu2"]);
			Assert.Equal(3, reader.TblLunch.Rows[4]["Menu2TL"]);
			// Mittwoch hat für Menü 2 keine Ampel
			Assert.Equal("Käsespätzle mit Röstzwiebeln", reader.TblLunch.Rows[2]["Menu2"]);
			// An empty traffic-light cell is stored as DBNull and is logged with nothing after the
			// colon.
			Assert.Equal(DBNull.Value, reader.TblLunch.Rows[2]["Menu2TL"]);

			Assert.Equal("Speiseplan vom 03.06.2030 bis 07.06.2030", log[0]);
			Assert.Contains("Menu1: Wiener Schnitzel mit Pommes frites", log);
			Assert.Contains("Menu1TL: 1", log);
			Assert.Contains("Menu2TL: ", log);
		}

		[Fact]
		public void LoadDataRejectsAStartThatIsNotAMonday()
		{
			CLunchConfiguration config = new CLunchConfiguration();
			// Reading the start date from E2 instead of B2 gives a day that is not a Monday, so
			// LoadData throws and TblLunch stays null.
			config.ImportFilter = TestData.Layout("E2");
			CExcelReader reader = TestData.Reader(config, new List<string>());

			Exception ex = Assert.Throws<Exception>(() => reader.LoadData(TestData.WorkbookFile));
			Assert.Equal("Speiseplan-Startdatum muss ein Montag sein!", ex.Message);
			Assert.Null(reader.TblLunch);
		}

		[Fact]
		public void LoadDataReadsADateWrittenAsTextFromItsOffset()
		{
			CultureInfo oldCulture = Thread.CurrentThread.CurrentCulture;
			// The date in this cell is text, so the test pins the de-DE culture for reading it and
			// restores the previous culture in finally.
			Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
			try
			{
				CLunchConfiguration config = new CLunchConfiguration();
				config.ImportFilter = TestData.Layout("D2;15");
				CExcelReader reader = TestData.Reader(config, new List<string>());

				reader.LoadData(TestData.WorkbookFile);

				Assert.Equal(TestData.Monday, reader.TblLunch.Rows[0]["LunchDay"]);
				Assert.Equal(TestData.Monday.AddDays(4), reader.TblLunch.Rows[4]["LunchDay"]);
			}
			finally
			{
				Thread.CurrentThread.CurrentCulture = oldCulture;
			}
		}

		[Fact]
		public void LoadDataLogsAMissingFile()
		{
			List<string> log = new List<string>();
			CExcelReader reader = TestData.Reader(new CLunchConfiguration(), log);

			// A missing file is logged rather than thrown, and that single message is the whole
			// log.
			reader.LoadData("/gibt/es/nicht.xlsx");

			Assert.Equal(new[] { "Datei /gibt/es/nicht.xlsx existiert nicht!" }, log);
			Assert.Null(reader.TblLunch);
		}

		[Theory]
		[InlineData("<MenuImport><DateFrom>B2</DateFrom><Menus><Menu Name=\"M\" Id=\"Menu1\"><Desc>B5</Desc></Menu></Menus></MenuImport>",
			"Keine Anzahl Tage in Konfiguration definiert!")]
		[InlineData("<MenuImport><DayCount>5</DayCount><DateFrom>B2</DateFrom><Menus IncrementY=\"4\"/></MenuImport>",
			"Keine Menüs in Konfiguration angegeben")]
		public void LayoutWithoutDayCountOrMenusIsRejected(string p_Layout, string p_Message)
		{
			CImportSettings settings = new CImportSettings();

			// LoadFromString throws a plain Exception whose message names what is missing. The
			// first layout has no DayCount; the second has a Menus element with no Menu in it.
			Exception ex = Assert.Throws<Exception>(() => settings.LoadFromString(p_Layout));
			Assert.Equal(p_Message, ex.Message);
		}
	}
}
