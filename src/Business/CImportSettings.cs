/*
 * Loads an XML import description into memory: a required day count, an optional date start cell
 * with offset, and a required Menus node whose Menu children each name a menu and list its
 * description cells and an optional traffic-light cell. Both public loaders parse with external
 * resolution turned off and pass the document to LoadData. LoadData first calls Clear, so a reload
 * replaces earlier settings instead of adding to them. A missing required part ends in an
 * Exception with a German message.
 */
using System.Xml;
using System;

namespace MenuOrderAdmin.Business
{
	public class CImportSettings
	{
		public CMenus Menus {get { return m_Menus; }}

		private ExcelCoord m_DateFromPos=new ExcelCoord(0,0);
		public ExcelCoord DateFromPos { get { return m_DateFromPos; } }

		private short m_DateFromOffset;
		public short DateFromOffset { get { return m_DateFromOffset; } }

		private short m_DayCount;
		public short DayCount { get { return m_DayCount; } }

		CMenus m_Menus=new CMenus();

#region Interface
		public CImportSettings()
		{
		}

		/// <summary>
		/// Resets in place: DateFromPos keeps its object, and only its x and y are zeroed.
		/// </summary>
		public void Clear()
		{
			Menus.Clear();
			Menus.IncrementX=0;
			Menus.IncrementY=0;
			DateFromPos.x=0;
			DateFromPos.y=0;
			m_DateFromOffset=0;
			m_DayCount=0;
		}

		public void LoadFromString(string p_Xml)
		{
			XmlDocument doc=new XmlDocument();
			doc.XmlResolver=null;
			doc.LoadXml(p_Xml);
			LoadData(doc);
		}

		public void LoadFromFile(string p_FileName)
		{
			if (!System.IO.File.Exists(p_FileName))
				throw new Exception("Datei "+p_FileName+ " existiert nicht!");
			XmlDocument doc=new XmlDocument();
			doc.XmlResolver=null;
			doc.Load(p_FileName);
			LoadData(doc);
		}
#endregion

		private void LoadData(XmlDocument doc)
		{
			Clear();
			// DayCount lesen
			XmlNode n=doc.SelectSingleNode("/MenuImport/DayCount");
			if (n!=null)
			{
				// A missing node or text that does not parse leaves DayCount at 0, which the next
				// check rejects.
				short.TryParse(n.InnerText, out m_DayCount);
			}
			if (DayCount==0)
				throw new Exception("Keine Anzahl Tage in Konfiguration definiert!");

			// DateFrom Position auslesen
			n=doc.SelectSingleNode("/MenuImport/DateFrom");
			// Without a DateFrom node the position stays at 0,0 and the offset at 0.
			if (n!=null)
			{
				string st=n.InnerText;
				if (st=="")
					throw new Exception("DateFrom in Konfiguration nicht angegeben");
				// Text before the first ';' becomes the position; a second part sets the offset,
				// and one that does not parse as short gives 0.
				string[] l=st.Split(new char[]{';'});
				m_DateFromPos=new ExcelCoord(l[0]);
				if (l.Length>1)
				{
					short.TryParse(l[1], out m_DateFromOffset);
				} else {
					m_DateFromOffset=0;
				}
			}

			// /MenuImport/Menus Elemente auslesen
			n=doc.SelectSingleNode("/MenuImport/Menus");
			if (n==null)
				throw new Exception("Knoten /MenuImport/Menus fehlt");
			var attr=n.Attributes["IncrementX"];
			if (attr!=null)
			{
				short x=0;
				// A non-numeric value gives 0, the same as a missing attribute.
				short.TryParse(attr.Value, out x);
				Menus.IncrementX=x;
			}
			attr=n.Attributes["IncrementY"];
			if (attr!=null)
			{
				short x=0;
				short.TryParse(attr.Value, out x);
				Menus.IncrementY=x;
			}
			// Menüs werden gelesen
			System.Xml.XmlNodeList menuNL=doc.SelectNodes("/MenuImport/Menus/Menu");
			if (menuNL.Count==0)
				throw new Exception("Keine Menüs in Konfiguration angegeben");
			foreach (XmlNode nMenu in menuNL)
			{
				// The Name and Id attributes must be present on every Menu element.
				CMenu newMenu=new CMenu(
					nMenu.Attributes["Name"].InnerText,
					nMenu.Attributes["Id"].InnerText);
				var dn=nMenu.SelectSingleNode("Desc");
				if (dn==null)
					throw new Exception("Kein Desc-Knoten vorhanden für das Menü");
				string dAttr=dn.InnerText;
				if (dAttr=="")
					throw new Exception("Keine Desc im Menü angegeben");
				// Every ';'-separated part adds one ExcelCoord to DescList in order, so three
				// parts give three entries.
				string[] parms=dAttr.Split(new char[]{';'});
				foreach (string s in parms)
				{
					newMenu.DescList.Add(new ExcelCoord(s));
				}
				var b=nMenu.SelectSingleNode("TrafficLight");
				if (b!=null)
				{
					newMenu.TrafficLight=new ExcelCoord(b.InnerText);
				}
				m_Menus.Add(newMenu);
			}
		}
	}
}
