/*
 * Holds a column and row pair, with column A as 1, and converts it to and from text such as
 * "AB12". The string constructor splits the leading letters from the trailing digits, turns the
 * letters into a base-26 column number and parses the digits as the row. GetExcelPos rebuilds the
 * text from x and y.
 */
using System;
using System.Linq;

namespace MenuOrderAdmin.Business
{
    public class ExcelCoord
    {
        #region Member variables

        //x -> Column
        public int x;

        //y -> Row
        public int y;   

        #endregion

        #region Constructor

        public ExcelCoord(int x, int y)
        {
            this.x = x;
            this.y = y;
        }


        public ExcelCoord(string p_Pos)
        {
            string strX = "";
            string strY = "";

            //Get X and Y pos from string
            int i = 0;
            // Letters are collected up to the first digit, so a string with no digit runs past its
            // end and throws IndexOutOfRangeException.
            while (!Char.IsDigit(p_Pos[i]))
            {
                strX += p_Pos[i];
                i++;
            }
            strY = p_Pos.Substring(i, p_Pos.Length - i);

            x = TranslateColumnNameToIndex(strX);
            // If the row text does not parse, y becomes 0.
            int.TryParse(strY, out y);
        }

        public ExcelCoord(ExcelCoord p_Source)
        {
            Assign(p_Source);
        }

        #endregion

        #region Public methods


        public void Assign(ExcelCoord p_Source)
        {
            this.x = p_Source.x;
            this.y = p_Source.y;
        }

        public string GetExcelPos()
        {
            //Get Column
            return GetExcelColumnName(x) + y.ToString();
        }

        #endregion

        #region Private methods

        private string GetExcelColumnName(int columnNumber)
        {
            int dividend = columnNumber;
            string columnName = String.Empty;

            while (dividend > 0)
            {
                // Subtracting 1 makes A to Z map to 0 to 25. For 28, modulo is 1 ("B") and
                // dividend becomes 1, which then gives "A", so the result is "AB".
                int modulo = (dividend - 1) % 26;
                columnName = Convert.ToChar(65 + modulo).ToString() + columnName;
                dividend = (dividend - modulo) / 26;
            }

            return columnName;
        }


        private int TranslateColumnNameToIndex(string name)
        {
            int number = 0;
            // Uppercasing lets lowercase names work. Reversing puts the last letter at power 0, so
            // "AB" gives 2 + 1*26 = 28.
            char[] charArray = name.ToUpperInvariant().ToCharArray().Reverse().ToArray();
            for (int iChar = 0; iChar < charArray.Length; iChar++)
            {
                int cVal = charArray[iChar] - 64;
                number += iChar == 0 ? cVal : cVal * (int)Math.Pow(26, iChar);
            }

            return number;
        }


        #endregion


    }

}
