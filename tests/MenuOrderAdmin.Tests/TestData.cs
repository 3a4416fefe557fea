using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using MenuOrderAdmin;

namespace MenuOrderAdmin.Tests
{
	/// <summary>
	/// The test workbook Data/Week.xlsx and its layout: a week from Monday 03.06.2030, two menus
	/// four rows apart per day, their descriptions in two cells and a traffic light beside them.
	/// </summary>
	static class TestData
	{
		public static readonly DateTime Monday = new DateTime(2030, 6, 3);

		public static string WorkbookFile
		{
			get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", "Week.xlsx"); }
		}

		public static int FreePort()
		{
			TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			int port = ((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();
			return port;
		}

		public static string Layout(string p_DateFrom)
		{
			return "<MenuImport><DayCount>5</DayCount><DateFrom>" + p_DateFrom + "</DateFrom>" +
				"<Menus IncrementX=\"0\" IncrementY=\"4\">" +
				"<Menu Name=\"Menü 1\" Id=\"Menu1\"><Desc>B5;B6</Desc><TrafficLight>C5</TrafficLight></Menu>" +
				"<Menu Name=\"Menü 2\" Id=\"Menu2\"><Desc>B7;B8</Desc><TrafficLight>C7</TrafficLight></Menu>" +
				"</Menus></MenuImport>";
		}

		/// <summary>
		/// A reader as the main window makes it: layout from Config.ImportFilter, log collected.
		/// </summary>
		public static CExcelReader Reader(CLunchConfiguration p_Config, List<string> p_Log)
		{
			if (p_Config.ImportFilter == null)
				p_Config.ImportFilter = Layout("B2");
			CExcelReader reader = new CExcelReader(p_Config);
			reader.OnLogMessage += p_Log.Add;
			reader.ImportSettings.LoadFromString(p_Config.ImportFilter);
			return reader;
		}
	}
}
