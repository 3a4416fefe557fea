/*
 * Plain data types for one lunch day: dated lunch items with a description and an optional
 * traffic-light id, fixed menus with only id, name and sort order, a container holding both lists,
 * and the service settings that MenuOrderWebService.GetConfig fills.
 */
using System;
using System.Collections.Generic;

namespace MenuOrderAdmin.Business
{
    public class CBasicLunchItem
    {
        public string MenuId { get; set; }
        public string MenuName { get; set; }
        public int SortOrder { get; set; }
    }
    public class CLunchItem : CBasicLunchItem
    {
        public DateTime LunchDay { get; set; }
        public string MenuDesc { get; set; }
        public int? TrafficLight { get; set; }
    }

    public class CFixMenu : CBasicLunchItem
    {

    }

    /// <summary>
    /// Both lists are created once and exposed only through getters, so callers add to them
    /// directly, as GetLunch does.
    /// </summary>
    public class CLunchDayItem
    {
        private List<CLunchItem> m_LunchItems = new List<CLunchItem>();
        private List<CFixMenu> m_FixMenus = new List<CFixMenu>();
        public List<CLunchItem> LunchItems { get { return m_LunchItems; } }
        public List<CFixMenu> FixMenus { get { return m_FixMenus; } }

        /// <summary>
        /// Lunch item ids come first, then fixed menu ids, each in list order; duplicates are kept,
        /// and two empty lists give an empty result.
        /// </summary>
        public List<string> GetAllMenuIds()
        {
            List<string> retList = new List<string>();
            foreach (CBasicLunchItem l in LunchItems)
                retList.Add(l.MenuId);
            foreach (CBasicLunchItem m in FixMenus)
                retList.Add(m.MenuId);
            return retList;
        }
    }

	public class LunchSvcConfig
	{
		public string OrderMail { get; set; }
		public int OrderHourFrom { get; set; }
		public int OrderHourTo { get; set; }

		public string ImportXml { get; set; }
	}
}
