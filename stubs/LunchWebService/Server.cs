/*
 * Stand-in for the canteen's ordering web service (LunchWebService.php on the company's web
 * server), which can't be had here. A small HTTP server on 127.0.0.1 that does the service's work
 * in memory for exactly the requests that MenuOrderWebService sends. Its data folder holds
 * Config.xml (OrderMail, OrderHourFrom, OrderHourTo) and, optionally, the layout Import.xml.
 * Form fields arrive UTF-8 percent-encoded; every reply is sent in ISO-8859-1.
 *
 * Start: LunchWebService.exe <port> <password> <data folder>
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using Newtonsoft.Json;

namespace LunchWebService
{
	public class LunchItem
	{
		public string MenuId { get; set; }
		public string MenuName { get; set; }
		public int SortOrder { get; set; }
		public string LunchDay { get; set; }
		public string MenuDesc { get; set; }
		public int? TrafficLight { get; set; }
	}

	public class FixMenu
	{
		public string MenuId { get; set; }
		public string MenuName { get; set; }
		public int SortOrder { get; set; }
	}

	public class Server : IDisposable
	{
		private static readonly Encoding m_Latin1 = Encoding.GetEncoding("iso-8859-1");
		private const string m_XmlHeader = "<?xml version=\"1.0\" encoding=\"ISO-8859-1\"?>\n";

		private HttpListener m_Listener = new HttpListener();
		private Thread m_Thread;
		private string m_Password;
		private string m_DataFolder;
		private List<LunchItem> m_LunchItems = new List<LunchItem>();
		private List<FixMenu> m_FixMenus = new List<FixMenu>();

		public Server(int p_Port, string p_Password, string p_DataFolder)
		{
			m_Password = p_Password;
			m_DataFolder = p_DataFolder;
			m_Listener.Prefixes.Add("http://127.0.0.1:" + p_Port + "/");
		}

		public void Start()
		{
			m_Listener.Start();
			m_Thread = new Thread(Run);
			m_Thread.IsBackground = true;
			m_Thread.Start();
		}

		public void Dispose()
		{
			m_Listener.Close();
		}

		public static void Main(string[] args)
		{
			if (args.Length < 3)
			{
				Console.WriteLine("Aufruf: LunchWebService.exe <Port> <Passwort> <Datenordner>");
				return;
			}
			using (Server server = new Server(int.Parse(args[0]), args[1], args[2]))
			{
				server.Start();
				Console.WriteLine("LunchWebService auf http://127.0.0.1:" + args[0] + "/ - Ende mit Enter");
				Console.ReadLine();
			}
		}

		private void Run()
		{
			while (true)
			{
				HttpListenerContext context;
				try
				{
					context = m_Listener.GetContext();
				}
				catch (Exception)
				{
					return; // geschlossen
				}
				int status = 200;
				string reply;
				try
				{
					reply = Handle(context.Request, ref status);
				}
				catch (Exception ex)
				{
					status = 500;
					reply = ex.Message;
				}
				byte[] bytes = m_Latin1.GetBytes(reply);
				context.Response.StatusCode = status;
				context.Response.ContentType = "text/html; charset=ISO-8859-1";
				context.Response.ContentLength64 = bytes.Length;
				context.Response.OutputStream.Write(bytes, 0, bytes.Length);
				context.Response.Close();
			}
		}

		private static Dictionary<string, string> ReadForm(HttpListenerRequest p_Request)
		{
			Dictionary<string, string> form = new Dictionary<string, string>();
			string body = new StreamReader(p_Request.InputStream, Encoding.ASCII).ReadToEnd();
			foreach (string pair in body.Split(new char[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
			{
				string[] kv = pair.Split(new char[] { '=' }, 2);
				form[Decode(kv[0])] = kv.Length > 1 ? Decode(kv[1]) : "";
			}
			return form;
		}

		private static string Decode(string p_Value)
		{
			return Uri.UnescapeDataString(p_Value.Replace('+', ' '));
		}

		private string Handle(HttpListenerRequest p_Request, ref int p_Status)
		{
			string path = p_Request.Url.AbsolutePath;
			if (path.EndsWith("data/Import.xml", StringComparison.OrdinalIgnoreCase))
			{
				string file = Path.Combine(m_DataFolder, "Import.xml");
				if (!File.Exists(file))
				{
					p_Status = 404;
					return "Not Found";
				}
				return File.ReadAllText(file, m_Latin1);
			}
			if (!path.EndsWith("LunchWebService.php", StringComparison.OrdinalIgnoreCase))
			{
				p_Status = 404;
				return "Not Found";
			}

			string cmd = p_Request.QueryString["Cmd"];
			Dictionary<string, string> form = ReadForm(p_Request);
			switch (cmd)
			{
				case "GetConfig":
					XElement settings = XElement.Load(Path.Combine(m_DataFolder, "Config.xml"));
					return m_XmlHeader + new XElement("Config",
						new XElement("OrderMail", (string)settings.Element("OrderMail")),
						new XElement("OrderHourFrom", (string)settings.Element("OrderHourFrom")),
						new XElement("OrderHourTo", (string)settings.Element("OrderHourTo"))).ToString();
				case "GetLunch":
					return JsonConvert.SerializeObject(new
					{
						LunchItems = m_LunchItems.Where(l => l.LunchDay == form["LunchDay"]).OrderBy(l => l.SortOrder),
						FixMenus = m_FixMenus.OrderBy(m => m.SortOrder)
					});
				case "GetTrafficLightURL":
					string baseUrl = p_Request.Url.GetLeftPart(UriPartial.Path);
					baseUrl = baseUrl.Substring(0, baseUrl.LastIndexOf('/') + 1);
					return JsonConvert.SerializeObject(new { TrafficLightURL = baseUrl + "images/TrafficLight" + int.Parse(form["TrafficLightId"]) + ".png" });
				case "AddMenu":
				case "DeleteFromDate":
				case "GetFixMenus":
				case "AddFixMenu":
				case "DeleteFixMenu":
					string password;
					if (!form.TryGetValue("Password", out password) || password != m_Password)
						return "invalid login";
					return HandleWithLogin(cmd, form);
				default:
					return "Invalid function";
			}
		}

		private string HandleWithLogin(string p_Cmd, Dictionary<string, string> p_Form)
		{
			switch (p_Cmd)
			{
				case "AddMenu":
					LunchItem item = new LunchItem();
					item.LunchDay = DateTime.ParseExact(p_Form["LunchDay"], "yyyy-MM-dd", null).ToString("yyyy-MM-dd");
					item.SortOrder = int.Parse(p_Form["SortOrder"]);
					item.MenuName = p_Form["MenuName"];
					item.MenuId = p_Form["MenuId"];
					item.MenuDesc = p_Form["MenuDesc"];
					string trafficLight;
					if (p_Form.TryGetValue("TrafficLight", out trafficLight))
						item.TrafficLight = int.Parse(trafficLight);
					m_LunchItems.RemoveAll(l => l.LunchDay == item.LunchDay && l.MenuId == item.MenuId);
					m_LunchItems.Add(item);
					return "Ok";
				case "DeleteFromDate":
					string from = DateTime.ParseExact(p_Form["LunchDay"], "yyyy-MM-dd", null).ToString("yyyy-MM-dd");
					m_LunchItems.RemoveAll(l => string.CompareOrdinal(l.LunchDay, from) >= 0);
					return "Ok";
				case "GetFixMenus":
					return m_XmlHeader + new XElement("FixMenus", m_FixMenus.OrderBy(m => m.SortOrder).Select(m =>
						new XElement("FixMenu",
							new XElement("MenuId", m.MenuId),
							new XElement("MenuName", m.MenuName),
							new XElement("SortOrder", m.SortOrder)))).ToString();
				case "AddFixMenu":
					FixMenu fixMenu = new FixMenu();
					fixMenu.MenuId = p_Form["MenuId"];
					fixMenu.MenuName = p_Form["MenuName"];
					fixMenu.SortOrder = int.Parse(p_Form["SortOrder"]);
					m_FixMenus.RemoveAll(m => m.MenuId == fixMenu.MenuId);
					m_FixMenus.Add(fixMenu);
					return "Ok";
				default: // DeleteFixMenu
					if (m_FixMenus.RemoveAll(m => m.MenuId == p_Form["MenuId"]) == 0)
						return "Menü " + p_Form["MenuId"] + " nicht gefunden";
					return "Ok - deleted";
			}
		}
	}
}
