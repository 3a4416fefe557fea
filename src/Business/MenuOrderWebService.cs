using System.Data;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;
using System.Collections.Specialized;
using System;

namespace MenuOrderAdmin.Business
{
	public class MenuOrderWebService
	{
		private string m_LastError = "";

		private string m_URL = "";

		private const string m_SvcName = "LunchWebService.php";

		/// <summary>
		/// Import.xml is fetched as a static file; every other command goes to the PHP service with
		/// Cmd in the query.
		/// </summary>
		private string getURL(string p_Cmd)
		{
			if (p_Cmd.ToUpper()=="IMPORT.XML")
				return m_URL + "/data/Import.xml";
			return m_URL + m_SvcName + "?Cmd=" + p_Cmd;
		}

		DataTable m_tblFixMenus;

		WebClient m_WebClient;
		/// <summary>
		/// Created once and reused for every request.
		/// </summary>
		private WebClient webClient
		{
			get
			{
				if (m_WebClient == null)
				{
					m_WebClient = new WebClient();
					m_WebClient.Headers.Add(HttpRequestHeader.ContentEncoding, "Content-Type: text/html; charset=UTF8");
					m_WebClient.Encoding = Encoding.ASCII;
					// Proxy login uses the current Windows user's credentials.
					if (m_WebClient.Proxy != null)
					{
						m_WebClient.Proxy.Credentials = CredentialCache.DefaultCredentials;
					}
				}
				return m_WebClient;
			}
		}

		public string Password { get; set; }

		public string LastError
		{
			get
			{
				return m_LastError;
			}
		}

		public string URL
		{
			get
			{
				return m_URL;
			}
			set
			{
				m_URL = value;
				// A trailing '/' is added so getURL can append paths directly.
				if (!m_URL.EndsWith("/"))
				{
					m_URL += "/";
				}
			}
		}

		public bool DeleteFromDate(DateTime p_LunchDay)
		{
			m_LastError = "";
			NameValueCollection values = new NameValueCollection();
			values.Add("Password", Password);
			values.Add("LunchDay", p_LunchDay.ToString("yyyy-MM-dd"));

			// Network errors are not caught here and reach the caller.
			byte[] result = webClient.UploadValues(getURL("DeleteFromDate"), "POST", values);
			string resultStr = Encoding.GetEncoding("iso-8859-1").GetString(result);
			// The service may send an XML header before the reply; it is removed so an exact "Ok"
			// can be matched.
			resultStr = resultStr.Replace("<?xml version=\"1.0\" encoding=\"ISO-8859-1\"?>\n", "");
			if (resultStr == "Ok")
			{
				return true;
			}
			m_LastError = resultStr;
			return false;
		}

		public bool AddMenu(DateTime p_LunchDay, int p_SortOrder, string p_MenuName, string p_MenuId, string p_MenuDesc, int? p_TrafficLight)
		{
			m_LastError = "";
			NameValueCollection values = new NameValueCollection();
			values.Add("Password", Password);
			values.Add("LunchDay", p_LunchDay.ToString("yyyy-MM-dd"));
			values.Add("SortOrder", p_SortOrder.ToString());
			values.Add("MenuName", p_MenuName);
			values.Add("MenuId", p_MenuId);
			values.Add("MenuDesc", p_MenuDesc);
			// TrafficLight is sent only when set; otherwise the field is left out.
			if (p_TrafficLight != null)
				values.Add("TrafficLight", p_TrafficLight.ToString());

			byte[] result = webClient.UploadValues(getURL("AddMenu"), "POST", values);
			string resultStr = Encoding.GetEncoding("iso-8859-1").GetString(result);
			resultStr = resultStr.Replace("<?xml version=\"1.0\" encoding=\"ISO-8859-1\"?>\n", "");
			if (resultStr == "Ok")
			{
				return true;
			}
			m_LastError = resultStr;
			return false;
		}

		public LunchSvcConfig GetConfig()
		{
			m_LastError = "";
			LunchSvcConfig retConf = new LunchSvcConfig();
			try
			{
				byte[] result = webClient.DownloadData(getURL("GetConfig"));
				string resultStr = Encoding.GetEncoding("iso-8859-1").GetString(result);
				XElement xmlRoot = XElement.Parse(resultStr);
				var xmlEl = xmlRoot.Element("OrderMail");
				if (xmlEl != null)
				{
					retConf.OrderMail = xmlEl.Value;
				}
				xmlEl = xmlRoot.Element("OrderHourFrom");
				if (xmlEl != null)
				{
					int orderHourFrom;
					// Unreadable hours fall back to 14 (from) and 10 (to); missing elements leave
					// 0.
					if (!int.TryParse(xmlEl.Value, out orderHourFrom))
						orderHourFrom = 14;
					retConf.OrderHourFrom = orderHourFrom;
				}
				xmlEl = xmlRoot.Element("OrderHourTo");
				if (xmlEl != null)
				{
					int orderHourTo;
					if (!int.TryParse(xmlEl.Value, out orderHourTo))
						orderHourTo = 10;
					retConf.OrderHourTo = orderHourTo;
				}
			}
			catch (Exception ex)
			{
				m_LastError = ex.Message;
				return null;
			}

			try
			{
				byte[] result = webClient.DownloadData(getURL("Import.xml"));
				string resultStr = Encoding.GetEncoding("iso-8859-1").GetString(result);
				retConf.ImportXml = resultStr;
			}
			catch (Exception ex)
			{
				// A missing Import.xml (404) is allowed and leaves ImportXml null; other errors
				// return null.
				if (!ex.Message.Contains("404"))
				{
					m_LastError = ex.Message;
					return null;
				}
			}
			return retConf;
		}

		public CLunchDayItem GetLunch(DateTime p_LunchDay)
		{
			m_LastError = "";
			NameValueCollection values = new NameValueCollection();
			values.Add("LunchDay", p_LunchDay.ToString("yyyy-MM-dd"));
			values.Add("json", "true");

			try
			{
				byte[] result = webClient.UploadValues(getURL("GetLunch"), "POST", values);
				string resultStr = Encoding.GetEncoding("iso-8859-1").GetString(result);
				JObject jsonRoot = JObject.Parse(resultStr);
				var li = (JArray)jsonRoot["LunchItems"];
				var fm = (jsonRoot["FixMenus"] is JArray) ? (JArray)jsonRoot["FixMenus"] : null;
				CLunchDayItem retList = new CLunchDayItem();
				foreach (var l in li)
				{
					retList.LunchItems.Add(l.ToObject<CLunchItem>());
				}
				if (fm != null)
				{
					foreach (var m in fm)
					{
						retList.FixMenus.Add(m.ToObject<CFixMenu>());
					}
				}
				return retList;
			}
			catch (Exception ex)
			{
				m_LastError = ex.Message;
				return null;
			}
		}

		public string GetTrafficLightURL(int p_Id)
		{
			m_LastError = "";
			NameValueCollection values = new NameValueCollection();
			values.Add("TrafficLightId", p_Id.ToString());
			values.Add("json", "true");

			try
			{
				byte[] result = webClient.UploadValues(getURL("GetTrafficLightURL"), "POST", values);
				string resultStr = Encoding.GetEncoding("iso-8859-1").GetString(result);
				JObject jsonRoot = JObject.Parse(resultStr);
				// A missing TrafficLightURL key throws and returns null with LastError set.
				return jsonRoot["TrafficLightURL"].ToString();
			}
			catch (Exception ex)
			{
				m_LastError = ex.Message;
				return null;
			}
		}

		public DataTable LoadFixMenus()
		{
			// Without a URL nothing is requested and null is returned.
			if (m_URL == "")
				return null;
			try
			{
				m_LastError = "";
				NameValueCollection values = new NameValueCollection();
				values.Add("Password", Password);

				byte[] result = webClient.UploadValues(getURL("GetFixMenus"), "POST", values);
				string resultStr = Encoding.GetEncoding("iso-8859-1").GetString(result);
				// The service reports errors as text, checked before trying to parse XML.
				if (resultStr.Contains("invalid login"))
				{
					m_LastError = "invalid login";
					return null;
				}
				if (resultStr.Contains("Invalid function"))
				{
					m_LastError = "invalid function";
					return null;
				}
				var xmldoc = new XmlDocument();
				xmldoc.XmlResolver = null;
				try
				{
					xmldoc.LoadXml(resultStr);
				}
				catch (Exception ex)
				{
					m_LastError = ex.Message;
					return null;
				}
				XmlElement root = xmldoc.DocumentElement;
				m_tblFixMenus = new DataTable("FixMenus");
				m_tblFixMenus.Columns.Add("MenuId", typeof(string));
				m_tblFixMenus.Columns.Add("MenuName", typeof(string));
				m_tblFixMenus.Columns.Add("SortOrder", typeof(short));
				foreach (XmlNode n in root.ChildNodes)
				{
					// Entries with an empty MenuId are skipped; missing child elements throw.
					if (n["MenuId"].InnerText != "")
					{
						DataRow dr = m_tblFixMenus.NewRow();
						dr["MenuId"] = n["MenuId"].InnerText;
						dr["MenuName"] = n["MenuName"].InnerText;
						short sortOrder = 0;
						// An unreadable SortOrder is stored as 0.
						Int16.TryParse(n["SortOrder"].InnerText, out sortOrder);
						dr["SortOrder"] = sortOrder;
						m_tblFixMenus.Rows.Add(dr);
					}
				}
			}
			catch (WebException ex)
			{
				m_LastError = ex.Message;
			}
			return m_tblFixMenus;
		}

		public bool DeleteFixMenu(string p_MenuId)
		{
			m_LastError = "";
			try
			{
				NameValueCollection values = new NameValueCollection();
				values.Add("Password", Password);
				values.Add("MenuId", p_MenuId);

				byte[] result = webClient.UploadValues(getURL("DeleteFixMenu"), values);
				string resultStr = Encoding.GetEncoding("iso-8859-1").GetString(result);
				resultStr = resultStr.Replace("<?xml version=\"1.0\" encoding=\"ISO-8859-1\"?>\n", "");
				// Delete success is reported as "Ok - deleted", not "Ok" as with the other
				// commands.
				if (resultStr == "Ok - deleted")
				{
					return true;
				}
				m_LastError = resultStr;
				return false;
			}
			catch (WebException ex)
			{
				m_LastError = ex.Message;
				return false;
			}
		}

		public bool AddFixMenu(string p_MenuId, string p_MenuName, int p_SortOrder)
		{
			m_LastError = "";
			try
			{
				NameValueCollection values = new NameValueCollection();
				values.Add("Password", Password);
				values.Add("MenuId", p_MenuId);
				values.Add("MenuName", p_MenuName);
				values.Add("SortOrder", p_SortOrder.ToString());

				byte[] result = webClient.UploadValues(getURL("AddFixMenu"), values);
				string resultStr = Encoding.GetEncoding("iso-8859-1").GetString(result);
				resultStr = resultStr.Replace("<?xml version=\"1.0\" encoding=\"ISO-8859-1\"?>\n", "");
				if (resultStr == "Ok")
				{
					return true;
				}
				m_LastError = resultStr;
				return false;
			}
			catch (WebException ex)
			{
				m_LastError = ex.Message;
				return false;
			}
		}
	}
}
