/*
 * Stand-in for the Excel interop assembly (Microsoft.Office.Interop.Excel); there is no Excel and
 * no COM here. Only the members that MenuOrderAdmin calls. Workbooks.Open really reads the file
 * through ExcelDataReader; Range.Value2 answers as Excel does: null for an empty cell, a string
 * for text, a double for a number and the Excel day number (a double) for a date.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using ExcelDataReader;

namespace Microsoft.Office.Interop.Excel
{
	public class Application
	{
		private Workbooks m_Workbooks = new Workbooks();

		public Workbooks Workbooks { get { return m_Workbooks; } }

		public void Quit()
		{
		}
	}

	public class Workbooks
	{
		public Workbook Open(string Filename)
		{
			Workbook book = new Workbook();
			using (FileStream stream = File.Open(Filename, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
			using (IExcelDataReader reader = ExcelReaderFactory.CreateReader(stream))
			{
				do
				{
					Worksheet sheet = new Worksheet();
					int row = 1;
					while (reader.Read())
					{
						for (int col = 0; col < reader.FieldCount; col++)
						{
							object value = reader.GetValue(col);
							if (value == null)
								continue;
							// Dates are handed on as Excel's day number, numbers as double.
							if (value is DateTime)
								value = ((DateTime)value).ToOADate();
							else if (!(value is string))
								value = Convert.ToDouble(value);
							sheet.m_Cells[Tuple.Create(row, col + 1)] = new Cell(value, reader.GetNumberFormatString(col) ?? "General");
						}
						row++;
					}
					book.Worksheets.m_Sheets.Add(sheet);
				} while (reader.NextResult());
			}
			return book;
		}
	}

	public class Workbook
	{
		private Sheets m_Worksheets = new Sheets();

		public Sheets Worksheets { get { return m_Worksheets; } }

		public void Close(object SaveChanges, object Filename, object RouteWorkbook)
		{
		}
	}

	public class Sheets
	{
		internal List<Worksheet> m_Sheets = new List<Worksheet>();

		/// <summary>Index from 1, as in Excel.</summary>
		public object this[object Index]
		{
			get { return m_Sheets[Convert.ToInt32(Index) - 1]; }
		}
	}

	internal class Cell
	{
		public object Value;
		public string NumberFormat;

		public Cell(object p_Value, string p_NumberFormat)
		{
			Value = p_Value;
			NumberFormat = p_NumberFormat;
		}
	}

	public class Worksheet
	{
		internal Dictionary<Tuple<int, int>, Cell> m_Cells = new Dictionary<Tuple<int, int>, Cell>();

		public Range Cells { get { return new Range(this, 1, 1); } }

		/// <summary>Cell1 is an address such as "B2".</summary>
		public Range get_Range(object Cell1, object Cell2)
		{
			Match m = Regex.Match(Cell1.ToString().ToUpperInvariant(), "^([A-Z]+)([0-9]+)$");
			if (!m.Success)
				throw new ArgumentException("Ungültige Zelladresse: " + Cell1);
			int col = 0;
			foreach (char c in m.Groups[1].Value)
				col = col * 26 + (c - 'A' + 1);
			return new Range(this, int.Parse(m.Groups[2].Value), col);
		}
	}

	public class Range
	{
		private Worksheet m_Sheet;
		private int m_Row;
		private int m_Column;

		internal Range(Worksheet p_Sheet, int p_Row, int p_Column)
		{
			m_Sheet = p_Sheet;
			m_Row = p_Row;
			m_Column = p_Column;
		}

		/// <summary>The cell at row and column, counted from this range's top left cell.</summary>
		public object this[object RowIndex, object ColumnIndex]
		{
			get { return new Range(m_Sheet, m_Row + Convert.ToInt32(RowIndex) - 1, m_Column + Convert.ToInt32(ColumnIndex) - 1); }
		}

		private Cell cell
		{
			get
			{
				Cell c;
				m_Sheet.m_Cells.TryGetValue(Tuple.Create(m_Row, m_Column), out c);
				return c;
			}
		}

		public object Value2 { get { return cell == null ? null : cell.Value; } }

		public object NumberFormat { get { return cell == null ? "General" : cell.NumberFormat; } }
	}
}
