using Excel = Microsoft.Office.Interop.Excel;

namespace MenuOrderAdmin
{
    public partial class CExcelReader
    {
        /// <summary>
        /// Excel starten und die Datei öffnen; gelesen wird das erste Arbeitsblatt.
        /// LoadData schließt Mappe und Excel in seinem finally-Block wieder.
        /// </summary>
        private void OpenFile(string p_FileName)
        {
            m_Excel = new Excel.Application();
            m_WorkBook = m_Excel.Workbooks.Open(p_FileName);
            m_WorkSheets = m_WorkBook.Worksheets;
            m_WorkSheet = (Excel.Worksheet)m_WorkSheets[1];
        }
    }
}
