/*
 * Reads one week's lunch menu from an Excel worksheet through Office Interop into a DataTable,
 * then sends that table to a SQL Server table and to an ordering web service. LoadData must run
 * first. It finds the week start from a configured cell and checks that it is a Monday that is not
 * in an earlier calendar week. It then builds m_tblLunch with one row per day, filled from cell
 * coordinates that shift for each day. UploadToIntranetDB and UploadToWebService both read
 * m_tblLunch and the week bounds m_WeekStart and m_WeekEnd, and every status or error text goes
 * out through the OnLogMessage event.
 */
using System;
using System.Data;
using System.Linq;
using System.Text;
using System.IO;
using Excel = Microsoft.Office.Interop.Excel;
using System.Data.SqlClient;
using MenuOrderAdmin.Business;

namespace MenuOrderAdmin
{
    /// <summary>
    /// Signature of OnLogMessage, which receives each status, warning or error text as one plain
    /// string.
    /// </summary>
    public delegate void LogEventHandler(String pszMessage);

    public partial class CExcelReader
    {
        #region Members

        private Excel.Application m_Excel;
        private Excel.Workbook m_WorkBook;
        private Excel.Worksheet m_WorkSheet;
        private Excel.Sheets m_WorkSheets;
        private SqlConnection m_Connection;
        private CLunchConfiguration m_Config;
        private DataTable m_tblLunch;
        private DateTime m_WeekStart;
        private DateTime m_WeekEnd;
        private MenuOrderWebService m_WebService;
        #endregion

        #region Properties
        /// <summary>
        /// The service object is built on first access and then reused. Password and URL are copied
        /// from Config only at that moment, so later changes to Config do not reach an existing
        /// instance.
        /// </summary>
        public MenuOrderWebService webService
        {
            get
            {
                if (m_WebService == null)
                {
                    m_WebService = new MenuOrderWebService();
                    m_WebService.Password = Config.WebServicePassword;
                    m_WebService.URL = Config.WebServiceURL;
                }
                return m_WebService;
            }
        }

        /// <summary>
        /// Event, wird ausgelöst, wenn Warnungen, Fehler oder Log-Infos anzuzeigen sind
        /// </summary>
        public event LogEventHandler OnLogMessage;

        public CLunchConfiguration Config
        {
            get
            {
                return m_Config;
            }
        }

        public DataTable TblLunch
        {
            get
            {
                return m_tblLunch;
            }
        }

        public bool? ShowDetails { get; set; }
        #endregion

        public CImportSettings ImportSettings
        {
            get
            {
                return m_ImportSettings;
            }
        }
        /// <summary>
        /// Created together with the reader. LoadData, generateTable and UploadToWebService all
        /// take the menu list, day count and cell positions from this object, so the table columns
        /// and the upload loop always match what was read.
        /// </summary>
        CImportSettings m_ImportSettings = new CImportSettings();

        public CExcelReader(CLunchConfiguration p_Config)
        {
            m_Config = p_Config;
        }

        /// <summary>
        /// Every message from this class passes through here to the subscribers of OnLogMessage.
        /// </summary>
        public void LogMessage(String p_Message)
        {
            OnLogMessage(p_Message);
        }

        /// <summary>
        /// Wert des angegebenen Feldes lesen
        /// </summary>
        /// <param name="p_Pos">
        /// Ausgewähltes Feld: Spalte (x) und Zeile (y)
        /// </param>
        /// <returns></returns>
        private String GetRangeValue(ExcelCoord p_Pos)
        {
            // ExcelCoord keeps the column in x and the row in y, so they are swapped into Excel's
            // row-then-column order.
            return GetRangeValue(p_Pos.y, p_Pos.x);
        }

        /// <summary>
        /// Wert des angegebenen Feldes lesen
        /// </summary>
        /// <param name="p_RowIndex">Zeilennummer</param>
        /// <param name="p_ColumnIndex">Spaltennummer</param>
        /// <returns></returns>
        private String GetRangeValue(int p_RowIndex, int p_ColumnIndex)
        {
            Excel.Range range = (Excel.Range) m_WorkSheet.Cells[p_RowIndex, p_ColumnIndex];
            // An empty cell has a null Value2 and becomes an empty string, so callers can always
            // call Trim on the result.
            if (range.Value2 != null)
                return range.Value2.ToString();
            else
                return "";
        }

        private void ReadDay(int p_Day, out String p_Menu1, out String p_Menu2)
        {
            // Each day takes four rows in column 2, starting at row 8 for day 2. Day 2 reads rows
            // 8 and 9 for the first menu and rows 10 and 11 for the second, and day 3 starts at
            // row 12.
            int yOffset = 8 + (p_Day - 2) * 4;
            p_Menu1 = GetRangeValue(yOffset, 2).Trim() + " " + GetRangeValue(yOffset + 1, 2).Trim();
            p_Menu2 = GetRangeValue(yOffset + 2, 2).Trim() + " " + GetRangeValue(yOffset + 3, 2).Trim();
        }

        private bool ConnectToDb()
        {
            // Uses SQL Server login with a user name and password, all taken from the
            // configuration.
            String connString =
                "server=" + Config.DBServerName +
                "; user=" + Config.DBUserName +
                "; pwd=" + Config.DBPass +
                "; database=" + Config.DBName + ";";

            m_Connection = new SqlConnection(connString);
            try
            {
                // A new connection replaces m_Connection on every call. On failure the message is
                // logged and false is returned instead of throwing.
                m_Connection.Open();
                return true;
            }
            catch (Exception ex)
            {
                LogMessage(String.Format("Fehler beim Verbinden mit der Datenbank: {0}", ex.Message));
                return false;
            }
        }

        #region Main Methods
        /// <summary>
        /// Excel-Datei laden und in eine DataTable schreiben
        /// </summary>
        public void LoadData(String p_FileName)
        {
            try
            {
                String fileName = p_FileName;
                // An empty argument falls back to the import file named in the configuration.
                if (fileName == "")
                    fileName = Config.ImportFile;
                if (!File.Exists(fileName))
                {
                    LogMessage(String.Format("Datei {0} existiert nicht!", fileName));
                    return;
                }
                
                OpenFile(fileName);

                var datePos = ImportSettings.DateFromPos.GetExcelPos();
                Excel.Range dateRange = m_WorkSheet.get_Range(datePos, Type.Missing);
                if (dateRange.Value2 == null)
                    throw new Exception("Datum-von-Feld an Stelle " + ImportSettings.DateFromPos.GetExcelPos() + " in Excel leer!");
                // If the cell's number format contains d, m and y, Value2 holds an Excel day
                // serial number. Any other format is treated as text that contains the date.
                String format = dateRange.NumberFormat.ToString();
                String DateFromExcel;

                // Datum unformatiert
                if ((format == "m/d/yyyy") || (format == "dd/mm/yy;@") ||
                    ((format.Contains('d')) && (format.Contains('m')) && (format.Contains('y'))))
                {
                    String strFromDate = dateRange.Value2.ToString();
                    int dt = 0;
                    // A value with a fractional part does not parse, so dt stays 0 and the date
                    // becomes 31.12.1899, a Sunday, which the Monday check below rejects.
                    int.TryParse(strFromDate, out dt);
                    // Anscheinend hat Excel ein Problem bei Datum 29.2.1900 (da es ja nur bis 28.2 gehen kann) also wird das eine Tage entfernt.
                    // Danach stimmt die Umrechnung Datum-single wieder vom Prinzip her
                    // Den ganzen Tag "1" abziehen scheint nicht richtig zu sein... die Umrechnung bei DateTime stimmt scheint's, bzw. Excel liefert falsche Werte? Deshalb für "Datum von" kleiner 60 den abzug rausgenommen. Das scheint die Lösung zu sein.
                    if (dt > 59) dt--;
                    // Excel counts the nonexistent 29.2.1900 as serial 60, so later serials are
                    // reduced by one. For example, serial 45292 becomes 45291 days after
                    // 31.12.1899, which is 01.01.2024.
                    m_WeekStart = new DateTime(1899, 12, 31).AddDays(dt);
                }
                // ohne Anführungszeichen, also ohne Format. TT.MM.JJ.
                else
                {
                    // The text must hold at least DateFromOffset plus 10 characters; otherwise
                    // Substring throws and the finally block still shuts Excel down.
                    String strFromDate = dateRange.Value2.ToString().Trim().Substring(ImportSettings.DateFromOffset, 10);
                    DateFromExcel = strFromDate.Substring(0, 6);

                    // Jahr
                    String Jahr = strFromDate.Substring((strFromDate.Length - 4), 2);
                    // If the two characters four places from the end contain no dot, the last four
                    // characters are the year: "03.06.2024" stays "03.06.2024". If they contain a
                    // dot, the last two characters are read as a year in the 2000s.
                    if (Jahr.IndexOf('.') == -1)
                        DateFromExcel += strFromDate.Substring((strFromDate.Length - 4), 4);
                    else
                        DateFromExcel += "20" + strFromDate.Substring(strFromDate.Length - 2, 2);

                    // Parsing uses the current culture, so the day.month order of the rebuilt text
                    // depends on the machine's settings.
                    m_WeekStart = Convert.ToDateTime(DateFromExcel);
                }

                // With DayCount 5 and a Monday of 03.06.2024, the week ends on Friday 07.06.2024.
                // The intranet upload deletes and inserts exactly this range.
                m_WeekEnd = m_WeekStart.AddDays(ImportSettings.DayCount - 1);

                if (ShowDetails != null && ShowDetails == true)
                {
                    LogMessage("Speiseplan vom " + m_WeekStart.ToString("dd.MM.yyyy") + " bis " + m_WeekEnd.ToString("dd.MM.yyyy"));
                    LogMessage("-----------------");
                }

                if (m_WeekStart.DayOfWeek != DayOfWeek.Monday)
                    throw new Exception("Speiseplan-Startdatum muss ein Montag sein!");

                // Prüfen, ob die Kalenderwoche schon abgelaufen ist (d.h. die letzte Kalenderwoche ist die aktuelle...)
                System.Globalization.CultureInfo ciCurr = System.Globalization.CultureInfo.CurrentCulture;
                // Weeks are compared by their first day, so a week that runs over the turn of the
                // year (week 53 or week 1) keeps its place between the years.
                DayOfWeek firstDay = ciCurr.DateTimeFormat.FirstDayOfWeek;
                Func<DateTime, DateTime> weekFirstDay = d => d.AddDays(-(((int)d.DayOfWeek - (int)firstDay + 7) % 7));
                if (weekFirstDay(m_WeekStart) < weekFirstDay(DateTime.Today))
                    throw new Exception("Bitte Datum prüfen! Speiseplan für die Vergangenheit kann nicht hochgeladen werden.");

                DateTime curDate = m_WeekStart;
                // The table is rebuilt on every load, so rows from an earlier file are discarded.
                generateTable();
                // die Wochentage aus der DataTable lesen
                for (int i = 0; i < ImportSettings.DayCount; i++)
                {
                    DataRow rowLunch = m_tblLunch.NewRow();
                    rowLunch["LunchDay"] = curDate;

                    StringBuilder s = new StringBuilder();
                    // in jede Spalte hineinschreiben
                    foreach (CMenu menu in ImportSettings.Menus)
                    {
                        s.Clear();
                        foreach (ExcelCoord descPos in menu.DescList)
                        {
                            var curPos = new ExcelCoord(descPos);
                            // Each day moves every configured cell by the menu increments. With
                            // IncrementY 4, a description at row 8 is read from row 16 for the
                            // third day (i = 2).
                            curPos.x += i * ImportSettings.Menus.IncrementX;
                            curPos.y += i * ImportSettings.Menus.IncrementY;

                            if (s.Length > 0)
                                s.Append(" ");
                            s.Append(GetRangeValue(curPos.y, curPos.x).Trim());
                        }
                        // Line feeds and carriage returns become spaces, and each pair of spaces
                        // becomes one in a single pass.
                        rowLunch[menu.Id] = s.ToString().Replace("\x0a", " ").Replace("\x0d", " ").Replace("  ", " ");

                        // Traffic Light
                        if (menu.TrafficLight != null)
                        {
                            int tl = -1;
                            var tlPos = new ExcelCoord(menu.TrafficLight);
                            tlPos.x += i * ImportSettings.Menus.IncrementX;
                            tlPos.y += i * ImportSettings.Menus.IncrementY;
                            // A cell that is not an integer leaves the TL column as DBNull.
                            // UploadToWebService then sends no traffic light for that menu.
                            if (Int32.TryParse(GetRangeValue(tlPos), out tl))
                                rowLunch[menu.Id + "TL"] = tl;
                        }
                    }

                    if (ShowDetails != null && ShowDetails == true)
                    {
                        LogMessage(curDate.ToString("ddd") + " " + curDate.ToShortDateString());
                        // zu Demo-Zwecken extra Debug-Ausgabe
                        foreach (CMenu menu in ImportSettings.Menus)
                        {
                            LogMessage(menu.Id + ": " + rowLunch[menu.Id]);
                            if (menu.TrafficLight != null)
                                LogMessage(menu.Id + "TL: " + rowLunch[menu.Id + "TL"]);
                        }
                        LogMessage("-----------------");
                    }

                    // LunchDay is the primary key, so adding a second row with the same date
                    // throws.
                    m_tblLunch.Rows.Add(rowLunch);
                    curDate = curDate.AddDays(1);
                }
            }
            finally
            {
                // Runs on success, on an early return and on an exception, so Excel is closed
                // without saving and never keeps running in the background.
                if (m_WorkBook != null)
                    m_WorkBook.Close(false, null, null);
                if (m_Excel != null)
                    m_Excel.Quit();
                m_WorkBook = null;
                m_Excel = null;
            }
       }

        private void generateTable()
        {
            // Each menu gets a text column named by its Id and an int column with "TL" appended.
            // The uploads find their values by these same names.
            m_tblLunch = new DataTable("Lunch");
            m_tblLunch.Columns.Add("LunchDay", typeof(DateTime));

            DataColumn colMenu;
            foreach (CMenu menu in ImportSettings.Menus)
            {
                colMenu = m_tblLunch.Columns.Add(menu.Id, typeof(String));
                colMenu.Caption = menu.Name;
                // Traffic Light
                colMenu = m_tblLunch.Columns.Add(menu.Id + "TL", typeof(int));
                colMenu.Caption = menu.Id + "TL";
            }

            // The Info column is created here but is never filled in this class.
            m_tblLunch.Columns.Add("Info", typeof(int));

            DataColumn[] keys = new DataColumn[1];
            keys[0] = m_tblLunch.Columns["LunchDay"];
            m_tblLunch.PrimaryKey = keys;

        }

        /// <summary>
        /// Daten der DataTable in die SQL-Datenbank extern schreiben
        /// </summary>
        public bool UploadToIntranetDB()
        {
            // wenn DBServerName leer ist, sollen einfach die Daten nicht in eine Intranet-DB geschrieben werden... z.B. weil sie da nicht existiert
            if (Config.DBServerName.Trim() == "")
                return false;

            LogMessage("Aktualisiere Intranet...");

            if (!ConnectToDb())
            {
                LogMessage("Fehler beim Verbinden mit der Datenbank...");
                return false;
            }
            
            try
            {
                SqlCommand myCommand;

                String strWhere = "FROM Lunch WHERE LunchDay >= @WeekStart AND LunchDay <= @WeekEnd";

                myCommand = new SqlCommand("", m_Connection);
                // The week's old rows are deleted first, so uploading the same week again replaces its
                // menu instead of adding duplicates.
                myCommand.CommandText = "DELETE " + strWhere;
                myCommand.Parameters.AddWithValue("@WeekStart", m_WeekStart.Date);
                myCommand.Parameters.AddWithValue("@WeekEnd", m_WeekEnd.Date);
                myCommand.ExecuteNonQuery();

                SqlDataAdapter adapter = new SqlDataAdapter("SELECT * " + strWhere, m_Connection);
                adapter.SelectCommand.Parameters.AddWithValue("@WeekStart", m_WeekStart.Date);
                adapter.SelectCommand.Parameters.AddWithValue("@WeekEnd", m_WeekEnd.Date);
                SqlCommandBuilder builder = new SqlCommandBuilder(adapter);

                DataSet dataLunch = new DataSet();
                // Only the schema is loaded, with no rows. Every row added below is therefore new, and
                // the SqlCommandBuilder turns it into an INSERT.
                adapter.FillSchema(dataLunch, SchemaType.Source, "Lunch");
                DataTable tblDesLunch = dataLunch.Tables["Lunch"];

                // Daten in die Tabelle der Datenbank kopieren

                // tatsächl. Datentransfer
                foreach (DataRow row in m_tblLunch.Rows)
                {
                    DataRow rowNew = tblDesLunch.NewRow();
                    rowNew["LunchDay"] = row["LunchDay"];
                    // Only the columns Menu1 and Menu2 are copied, so the import settings must include
                    // menus with exactly these Ids. Otherwise the column lookup throws.
                    rowNew["Menu1"] = row["Menu1"];
                    rowNew["Menu2"] = row["Menu2"];
                    tblDesLunch.Rows.Add(rowNew);
                }

                // schreiben in Datenbank
                int rows = adapter.Update(tblDesLunch);
                // The count reported is the number of rows inserted for the week.
                LogMessage(String.Format("{0} Datensätze geschrieben", rows));
                return true;
            }
            finally
            {
                // Closed also when a statement fails, so the connection does not stay open.
                m_Connection.Close();
            }
        }

        public void UploadToWebService()
        {
            // Nothing is sent if LoadData has not built a table or if no service URL is
            // configured.
            if ((m_tblLunch == null) || (Config.WebServiceURL.Trim() == ""))
                return;
           
            LogMessage("Aktualisiere WebService...");

            bool failed = false;

            foreach (DataRow row in m_tblLunch.Rows)
            {
                // Sends one call per menu and day, using the stored date of each table row.
                DateTime date = Convert.ToDateTime(row["LunchDay"]);
                LogMessage("Aktualisiere " + date.ToString("dddd dd.MM.yyyy") + " ...");

                // The position restarts at 0 for each day and counts the menus in configuration
                // order.
                int pos = 0;
                foreach (CMenu menu in ImportSettings.Menus)
                {
                    int? tl = null;
                    int tlTmp = 0;
                    // A DBNull traffic light turns into an empty string, fails to parse and is
                    // passed on as null.
                    if (Int32.TryParse(row[menu.Id + "TL"].ToString(), out tlTmp))
                        tl = tlTmp;
                    if (!webService.AddMenu(date, pos++, menu.Name, menu.Id, row[menu.Id].ToString(), tl))
                    {
                        failed = true;
                        LogMessage("Fehler beim Uploaden des Speiseplans. Serverantwort: " + webService.LastError);
                    }
                }
            }
            if (!failed)
                LogMessage("WebService erfolgreich aktualisiert.");
        }

        #endregion
    }
}
