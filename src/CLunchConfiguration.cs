/*
 * User settings for the admin tool, stored as XML per profile under the application data folder.
 * Serialize writes them with both passwords encrypted in the file only. Deserialize reads them
 * back, decrypts the passwords, and fills in a user id and update channel when they are missing.
 */
using System;
using System.IO;
using System.Xml.Serialization;

namespace MenuOrderAdmin
{
	[Serializable()]
	public class CLunchConfiguration
	{
		public string DBServerName { get; set; }
		public string DBName { get; set; }
		public string DBUserName { get; set; }
		public string DBPass { get; set; }
		public string ImportFile { get; set; }
		public string WebServiceURL { get; set; }
		public string LunchFileName { get; set; }
		public string WebServicePassword { get; set; }
		public string MailSubject { get; set; }
		public string MailRecipients { get; set; }
		public string MailBCCRecipients { get; set; }
		public string MailContent { get; set; }
		public int MailExpiryHour { get; set; }
		public int MailDayOffset { get; set; }
		public bool MailGenerateBody { get; set; }
		public string LunchSiteURL { get; set; }
		public string MailSender { get; set; }
		public string UserId { get; set; }
		public DateTime LastUpdateCheck { get; set; }
		public string UpdateChannel { get; set; }
		public string ImportFilter { get; set; }

		/// <summary>
		/// XmlSerializer calls this before reading, so any element missing from a file keeps the
		/// default set here.
		/// </summary>
		public CLunchConfiguration()
		{
			DBServerName = "";
			DBName = "";
			DBUserName = "";
			DBPass = "";
			ImportFile = "";
			WebServiceURL = "http://lunch.example/Demo";
			LunchSiteURL = "http://lunch.example/Demo/Lunch.php";
			MailSubject = "Essensbestellung für %WEEKDAY%, %DATE%";
			MailContent = "<HTML>\r\n<head>\r\n<style TYPE='text/css'>\r\n<!--\r\n.button {\r\ntext-decoration: none;\r\nbackground-color: #EEEEEE;\r\npadding: 2px 6px 2px 6px;\r\nborder-top: 1px solid #CCCCCC;\r\nborder-right: 1px solid #333333;\r\nborder-bottom: 1px solid #333333;\r\nborder-left: 1px solid #CCCCCC;\r\n}\r\n-->\r\n</style>\r\n</head>\r\n<BODY>\r\n<font face='ARIAL' size='2'>\r\n<b><u>Speisekarte für %WEEKDAY%, %DATE%</u></b><br><br>\r\n%MENUS%\r\n<br/>\r\n<a href='%LUNCHSITEURL%'>Online-Speiseplan anzeigen</a><br/>\r\n</BODY></HTML>";
			UpdateChannel = "MenuOrderAdmin";
            MailGenerateBody = true;
            MailDayOffset = 0;
		}

		public static string ProfileName { get; set; }

		/// <summary>
		/// Example: ProfileName "Test" gives &lt;AppData&gt;\MenuOrder\Config.Test.xml; without a
		/// profile the name is Config.xml.
		/// </summary>
		public static string ConfigFileName
		{
			get
			{
				string sRet = Path.Combine(
					Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MenuOrder");
				sRet += "\\Config";
				if (!string.IsNullOrEmpty(ProfileName))
					sRet += "." + ProfileName;
				sRet += ".xml";
				return sRet;
			}
		}

		public static void Serialize(string p_File, CLunchConfiguration p_Config)
		{
			// Creates the target folder on the first save.
			string dir = Path.GetDirectoryName(p_File);
			if (!Directory.Exists(dir))
				Directory.CreateDirectory(dir);

			string dbPassword = p_Config.DBPass;
			string webServicePassword = p_Config.WebServicePassword;

			// Null passwords stay null, since EncryptString returns null for null input.
			p_Config.DBPass = Encryption.EncryptString(p_Config.DBPass, "CONFIG_KEY_PLACEHOLDER");
			p_Config.WebServicePassword = Encryption.EncryptString(p_Config.WebServicePassword, "CONFIG_KEY_PLACEHOLDER");

			try
			{
				XmlSerializer xSerializer = new XmlSerializer(p_Config.GetType());
				using (var xWr = File.CreateText(p_File))
				{
					xSerializer.Serialize(xWr, p_Config);
					xWr.Flush();
					xWr.Close();
				}
			}
			finally
			{
				// Restored after writing, also when writing fails, so the running configuration keeps
				// the plain passwords.
				p_Config.DBPass = dbPassword;
				p_Config.WebServicePassword = webServicePassword;
			}
		}

		/// <summary>
		/// Throws when the file is missing or is not valid XML for this type, so the caller must
		/// handle that.
		/// </summary>
		public static CLunchConfiguration Deserialize(string p_File)
		{
			XmlSerializer xSerializer = new XmlSerializer(typeof(CLunchConfiguration));

			CLunchConfiguration xRet;
			using (var xRd = File.OpenText(p_File))
			{
				xRet = (CLunchConfiguration)xSerializer.Deserialize(xRd);
				xRd.Close();
			}

			try // nur für frühere Version zum Kompatibilitätsgrund
			{
				// If decryption fails, for example on text that is not Base64, the value is kept
				// exactly as read from the file.
				xRet.DBPass = Encryption.DecryptString(xRet.DBPass, "CONFIG_KEY_PLACEHOLDER");
			}
			catch
			{
			}

			try // nur für frühere Version zum Kompatibilitätsgrund
			{
				xRet.WebServicePassword = Encryption.DecryptString(xRet.WebServicePassword, "CONFIG_KEY_PLACEHOLDER");
			}
			catch
			{
			}

			// A missing id gets a random non-negative number, which is saved only if the caller
			// writes the configuration back.
			if (string.IsNullOrEmpty(xRet.UserId))
			{
				Random rnd = new Random();
				xRet.UserId = rnd.Next().ToString();
			}

			// Only an empty element is reset here; a missing element already keeps the constructor
			// default.
			if (xRet.UpdateChannel == "")
			{
				xRet.UpdateChannel = "MenuOrderAdmin";
			}
			return xRet;
		}

	}
}
