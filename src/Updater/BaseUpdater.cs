/*
 * Checks a web service for a newer release and installs it through an external updater process.
 * CheckUpdateAvailable posts the app name, assembly version and user id via GetUpdateInfo, parses
 * the XML reply into version, download URL, release date and change notes, and reports an update
 * only when a URL came back. RunUpdate downloads the archive with the same WebClient into a temp
 * folder, bracketed by the overridable hooks, starts Updater.exe next to the assembly and shuts
 * the application down once it runs. Changing AppName or UpdateURL clears the cached version and
 * URL.
 */
using System;
using System.IO;
using System.Net;
using System.Windows;
using System.Diagnostics;
using System.Reflection;
using System.Text;
using System.Xml;
using System.Collections.Specialized;
using MenuOrderAdmin.UI;
using MenuOrderAdmin;

namespace Updater
{

	class BaseUpdater
	{
		/// <summary>
		/// Stays DateTime.MinValue until a reply with a ReleaseDate element is parsed.
		/// </summary>
		private DateTime	m_ReleaseDate;

		public string LastError
		{
			get { return m_LastError; }
		}

		/// <summary>
		/// One client serves check and download, so subclasses see download progress through
		/// DownloadClient, and a proxy dropped during the check stays dropped.
		/// </summary>
		WebClient	m_Client = new WebClient();

		string		m_UpdateURL = "http://update.vendor.example/check.php";
		string		m_AppName = "";

		string		m_LatestVersion = "0.0.0.0";
		string		m_DownloadURL = "";
		string		m_LatestChanges = "";
		string		m_UserId = "";
		string		m_LastError = "";
		

        public BaseUpdater(string p_Name)
		{
			m_AppName = p_Name;
		}

		public TUpdateCheckResult	CheckUpdateAvailable()
		{
			string			l_XMLData = "";
			bool			l_Done = false;
			byte			l_TryCount = 0;

			m_LastError = "";
			XmlDocument		l_XML = new XmlDocument();

			// A reply that is not well-formed XML repeats the whole request; the third failure
			// shows the exception and raw reply, then returns Error.
			while (!l_Done)
			{
				l_XMLData = GetUpdateInfo();
				// A transport failure returns Error at once; the details are in LastError.
				if (l_XMLData == "error") return TUpdateCheckResult.Error;

				try
				{
					l_XML.LoadXml(l_XMLData);
					l_Done = true;
				}
				catch (XmlException e)
				{
					l_TryCount++;
					if (l_TryCount >= 3)
					{
						MessageBox.Show("XML-Exception bei Updatecheck: " + e.Message);
						MessageBox.Show(l_XMLData, "XML-Inhalt");
						return TUpdateCheckResult.Error;
					}
				}
			}

			// Each value comes from the element's last child, normally its text node; a missing or
			// empty element keeps the previous value.
			XmlNode		l_Node = l_XML.SelectSingleNode("/VersionCheck/LatestVersion");
			if (l_Node != null && l_Node.LastChild != null)
				m_LatestVersion = l_Node.LastChild.Value;

			l_Node = l_XML.SelectSingleNode("/VersionCheck/DownloadURL");
			if (l_Node != null && l_Node.LastChild != null)
				m_DownloadURL = l_Node.LastChild.Value;

			l_Node = l_XML.SelectSingleNode("/VersionCheck/ReleaseDate");
			if (l_Node != null && l_Node.LastChild != null)
				m_ReleaseDate = Convert.ToDateTime(l_Node.LastChild.Value);

			l_Node = l_XML.SelectSingleNode("/VersionCheck/LatestChanges");
			if (l_Node != null && l_Node.LastChild != null)
				m_LatestChanges = l_Node.LastChild.Value;

			// No DownloadURL means no update, whatever LatestVersion says.
			if (m_DownloadURL == "") 
				return TUpdateCheckResult.NoUpdateAvailable;

			return TUpdateCheckResult.UpdateAvailable;
		}

		private string GetUpdateInfo()
		{
			Assembly		l_Ass = Assembly.GetExecutingAssembly();
			Version			l_Version = l_Ass.GetName().Version;

			// Sends the POST body at once instead of waiting for a 100-Continue reply.
			ServicePointManager.Expect100Continue = false;

			NameValueCollection nvc = new NameValueCollection();
			nvc.Add("AppName", m_AppName);
			nvc.Add("Version", l_Version.ToString());
			nvc.Add("UserId", UserId);

			if (m_Client.Proxy != null)
				m_Client.Proxy.Credentials = CredentialCache.DefaultCredentials;

			// null bis eine Antwort oder ein Fehler kam; auch eine leere Antwort beendet die Schleife
			string		l_Result = null;
			
			// Repeats only after a ConnectFailure through a proxy, with the proxy removed; any
			// other failure yields "error" and appends its message to LastError.
			do
			{
				try 
				{
					byte[]		l_RawResponse = m_Client.UploadValues(m_UpdateURL, nvc);
					l_Result = Encoding.GetEncoding("iso-8859-1").GetString(l_RawResponse);
				}
				catch (System.Net.WebException e)
				{
					if (m_Client.Proxy == null)
					{
						l_Result = "error";
						m_LastError += e.Message;
					}
					else
					{
						// ggf. fehler in Proxy-Konfig, Proxy löschen und erneut versuchen
						if (e.Status == WebExceptionStatus.ConnectFailure)
							m_Client.Proxy = null;
						else
						{
							l_Result = "error";
							m_LastError += e.Message;
						}
					}
				}
			} while (l_Result == null);
			
			return l_Result;
		}

		public bool RunUpdate( string p_CmdLineArgs )
		{
			string			l_TempPath = System.IO.Path.GetTempPath();

			// The archive goes to the temp folder's AppName_Update subfolder; CreateDirectory
			// leaves an existing folder as is.
			l_TempPath = l_TempPath + "\\" + m_AppName + "_Update";

			MessageBoxResult	l_Result = MessageBoxResult.None;

			Directory.CreateDirectory(l_TempPath);

			DoStartUpdate();
			m_Client.DownloadFile(m_DownloadURL, l_TempPath + "\\Update.zip");
			DoFinishUpdate();

			string	l_UpdaterPath = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
			l_UpdaterPath += "\\Updater.exe";

			if (!File.Exists(l_UpdaterPath))
			{
				MessageBox.Show("Updater.exe nicht gefunden.\n\nSelbst-Update nicht möglich!", Assembly.GetEntryAssembly().GetName().Name );
			}
			else
			{
				Process		l_Proc = new Process();
				// Passes the app name, the quoted path of this assembly, then the caller's
				// arguments unchanged.
				l_Proc.StartInfo.Arguments = m_AppName + " \"" + Assembly.GetExecutingAssembly().Location + "\" " + p_CmdLineArgs;
				l_Proc.StartInfo.FileName = l_UpdaterPath;

				// Ends when the start succeeds (OK) or the user picks Cancel.
				do
				{
					try
					{
						l_Proc.Start();
						l_Result = MessageBoxResult.OK;
					}
					catch (Exception)
					{
						// OK versucht den Start erneut, nur Abbrechen beendet die Schleife ohne Update
						if (MessageBox.Show("Updater konnte nicht gestartet werden!\n\nErneut versuchen?", "Update fehlgeschlagen", MessageBoxButton.OKCancel, MessageBoxImage.Stop) == MessageBoxResult.Cancel)
							l_Result = MessageBoxResult.Cancel;
					}

				}
				while (l_Result != MessageBoxResult.Cancel && l_Result != MessageBoxResult.OK);
			}

			// Only a started updater shuts the application down and returns true; a missing
			// Updater.exe or a cancel returns false with the app still running.
			if (l_Result == MessageBoxResult.OK)
			{
				// Anwendung beenden
				Application.Current.Shutdown();
				return true;
			}

			return false;

		}

		/// <summary>
		/// Runs right after the download; empty by default.
		/// </summary>
		protected virtual void DoFinishUpdate()
		{
		}

		/// <summary>
		/// Runs right before the download; empty by default.
		/// </summary>
		protected virtual void DoStartUpdate()
		{
		}


		public string LatestVersion
		{
			get
			{
				return m_LatestVersion;
			}
		}

		public DateTime ReleaseDate
		{
			get
			{
				return m_ReleaseDate;
			}
		}

		public string LatestChanges
		{
			get
			{
				return m_LatestChanges;
			}
		}

		public string AppName
		{
			get
			{
				return m_AppName;
			}
			set
			{
				m_AppName = value;
				ResetUpdateInfo();
			}
		}

		public string UpdateURL
		{
			get
			{
				return m_UpdateURL;
			}
			set 
			{
				m_UpdateURL = value;
				ResetUpdateInfo();
			}
		}

		protected WebClient DownloadClient
		{
			get
			{
				return m_Client;
			}
		}

		public string UserId
		{
			get
			{ 
				return m_UserId;
			}
			set
			{
				m_UserId = value;
			}
		}


		/// <summary>
		/// Release date and change notes are kept; version and URL must be fetched again.
		/// </summary>
		private void ResetUpdateInfo()
		{
			m_LatestVersion = "";
			m_DownloadURL = "";
		}

		/// <summary>
		/// Downloads to the caller's path without the temp folder or the start and finish hooks.
		/// </summary>
		public void DownloadUpdate(string p_DestFileName)
		{
			m_Client.DownloadFile(m_DownloadURL, p_DestFileName);
		}
	}
}
