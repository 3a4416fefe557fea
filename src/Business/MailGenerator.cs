/*
 * Builds an Outlook mail that announces one lunch day's menus and shows it for the user to send.
 * GenerateMail fills the subject and HTML body from the configured templates through
 * GetReplacedText. GetReplacedText swaps %DATE%, %WEEKDAY% and %LUNCHSITEURL%, and %MENUS% when
 * present, for a block built by addMenuList and addOrderList. The menu ids become the mail's
 * voting options, and the expiry time is derived from the lunch day. Each lunch item with a
 * traffic light costs one web service call per built menu block.
 */
using System;
using Microsoft.Office.Interop.Outlook;
using System.Text;
using System.Collections.Generic;
using System.Web;

namespace MenuOrderAdmin.Business
{
	class MailGenerator
	{
		private CLunchConfiguration m_Config;
		private MenuOrderWebService m_WebService;
		private bool m_GenerateBody = true;

		public bool GenerateBody
		{
			get
			{
				return m_GenerateBody;
			}
			set
			{
				m_GenerateBody = value;
			}
		}

		public MailGenerator(CLunchConfiguration p_Config, MenuOrderWebService p_WebService)
		{
			m_Config = p_Config;
			m_WebService = p_WebService;
		}

		/// <summary>
		/// The date comes from the first lunch item, so the day must hold at least one lunch item.
		/// The menu block lists all names first, then a break, then one order button per menu, with
		/// lunch items before fixed menus.
		/// </summary>
		private string GetReplacedText(string p_Input, CLunchDayItem p_LunchDayItem)
		{
			string xRet = p_Input;
			DateTime dtLunchDay = p_LunchDayItem.LunchItems[0].LunchDay;
			xRet = xRet.Replace("%DATE%", dtLunchDay.ToString("dd.MM.yyyy"));
			// The weekday name follows the current culture.
			xRet = xRet.Replace("%WEEKDAY%", dtLunchDay.ToString("dddd"));
			xRet = xRet.Replace("%LUNCHSITEURL%", m_Config.LunchSiteURL);
			if (xRet.IndexOf("%MENUS%") > -1)
			{
				StringBuilder sbMenus = new StringBuilder();
				addMenuList(sbMenus, p_LunchDayItem.LunchItems);
				addMenuList(sbMenus, p_LunchDayItem.FixMenus);
				sbMenus.Append("<br/>");
				addOrderList(sbMenus, p_LunchDayItem.LunchItems, dtLunchDay);
				addOrderList(sbMenus, p_LunchDayItem.FixMenus, dtLunchDay);
				xRet = xRet.Replace("%MENUS%", sbMenus.ToString());
			}
			return xRet;
		}

		private void addMenuList(StringBuilder p_SB, IEnumerable<CBasicLunchItem> p_MenuList)
		{
			foreach (var l in p_MenuList)
			{
				p_SB.Append("<b>" + HttpUtility.HtmlEncode(l.MenuName) + "</b>");            
				// Only lunch items carry a description and a traffic light; fixed menus show just
				// their bold name.
				if (l is CLunchItem && ((CLunchItem)l).MenuDesc != "")
				{
					p_SB.Append("<br/>");
					p_SB.Append(HttpUtility.HtmlEncode(((CLunchItem)l).MenuDesc));
				}
				if (l is CLunchItem)
				{
					if (((CLunchItem)l).TrafficLight != null)
					{
						int trafficLightId = ((CLunchItem)l).TrafficLight ?? -1;
						string ampelURL = m_WebService.GetTrafficLightURL(trafficLightId);
						// A failed lookup returns null, so the image is left out.
						if (!string.IsNullOrEmpty(ampelURL))
						{
							p_SB.Append("&nbsp;<img src=\"" + HttpUtility.HtmlAttributeEncode(ampelURL) + "\"/>");
						}
					}
				}
				p_SB.Append("<br/>");
				p_SB.Append("<br/>");
			}

		}

		private void addOrderList(StringBuilder p_SB, IEnumerable<CBasicLunchItem> p_MenuList, DateTime p_LunchDay)
		{
			foreach (var l in p_MenuList)
			{
				// Each button opens a mail to MailSender whose subject starts with the menu id,
				// for example "M1: Essensbestellung " followed by the day.
				string subj = l.MenuId + ": Essensbestellung " + p_LunchDay.ToString("dd.MM.yyyy");
				string body = "Hiermit bestelle ich verbindlich ein Essen bzw. Salat. (Gesendet über Mailbestellung)";
				string mailURL = "mailto:" + m_Config.MailSender + "?subject=" + subj;
				if (GenerateBody)
					mailURL = mailURL + "&Body=" + body;
				mailURL = HttpUtility.UrlPathEncode(mailURL);
				p_SB.Append("<a class=\"button\" href=\"" + HttpUtility.HtmlAttributeEncode(mailURL) + "\">");
				p_SB.Append(" " + HttpUtility.HtmlEncode(l.MenuName) + " bestellen ");
				p_SB.Append("</a><br/><br/>");
			}
		}

        public void GenerateMail(CLunchDayItem p_LunchDayItem)
        {
            Microsoft.Office.Interop.Outlook.Application outlookapp = new Microsoft.Office.Interop.Outlook.Application();
            Microsoft.Office.Interop.Outlook.MailItem newItem = (Microsoft.Office.Interop.Outlook.MailItem)outlookapp.CreateItem(Microsoft.Office.Interop.Outlook.OlItemType.olMailItem);
            newItem.To = m_Config.MailRecipients;
            newItem.BCC = m_Config.MailBCCRecipients;
            newItem.Subject = GetReplacedText(m_Config.MailSubject, p_LunchDayItem);
            newItem.HTMLBody = GetReplacedText(m_Config.MailContent, p_LunchDayItem);
			StringBuilder sb = new StringBuilder();
			// Ids are joined with ';' and no trailing separator, so ids A and B give "A;B".
			foreach (var l in p_LunchDayItem.GetAllMenuIds())
			{
				if (sb.Length > 0)
					sb.Append(";");
				sb.Append(l);
			}
			newItem.VotingOptions = sb.ToString();
			// Example: MailExpiryHour 10 and MailDayOffset -1 on a lunch day at midnight give
			// 10:00 on the day before.
			newItem.ExpiryTime = p_LunchDayItem.LunchItems[0].LunchDay.AddHours(m_Config.MailExpiryHour).AddDays(m_Config.MailDayOffset);
            ((Microsoft.Office.Interop.Outlook._MailItem)newItem).Display(false);
        }

	}
}
