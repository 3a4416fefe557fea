/*
 * One menu from the import settings: its name, its id, the cells holding its description, and an
 * optional traffic-light cell.
 */
using System.Collections.Generic;

namespace MenuOrderAdmin.Business
{
	public class CMenu
	{
		public string Name { get; set; }
		public string Id { get; set; }
		public List<ExcelCoord> DescList = new List<ExcelCoord>();
		public ExcelCoord TrafficLight;
		public CMenu(string p_Name, string p_Id)
		{
			Name = p_Name;
			Id = p_Id;
		}
	}
}
