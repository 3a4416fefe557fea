/*
 * Stand-in for the Outlook interop assembly (Microsoft.Office.Interop.Outlook); there is no Outlook
 * and no COM here. Only the members that MenuOrderAdmin calls. As there is no Outlook window,
 * Display writes the draft as an .eml file into %TEMP%/MenuOrderDrafts and prints its path.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace Microsoft.Office.Interop.Outlook
{
	public enum OlItemType
	{
		olMailItem = 0
	}

	public class Application
	{
		public object CreateItem(OlItemType ItemType)
		{
			if (ItemType != OlItemType.olMailItem)
				throw new NotSupportedException("Nur Mail-Elemente werden unterstützt.");
			return new MailItem();
		}
	}

	public interface _MailItem
	{
		void Display(object Modal);
	}

	public class MailItem : _MailItem
	{
		public string To { get; set; }
		public string BCC { get; set; }
		public string Subject { get; set; }
		public string HTMLBody { get; set; }
		public string VotingOptions { get; set; }
		public DateTime ExpiryTime { get; set; }

		public void Display(object Modal)
		{
			string dir = Path.Combine(Path.GetTempPath(), "MenuOrderDrafts");
			Directory.CreateDirectory(dir);
			string file = Path.Combine(dir, "Draft_" + DateTime.Now.ToString("yyyyMMdd_HHmmss_fff") + "_" + Guid.NewGuid().ToString("N") + ".eml");

			StringBuilder sb = new StringBuilder();
			sb.Append("To: " + To + "\r\n");
			sb.Append("Bcc: " + BCC + "\r\n");
			sb.Append("Subject: " + Subject + "\r\n");
			sb.Append("X-Voting-Options: " + VotingOptions + "\r\n");
			sb.Append("Expiry-Date: " + ExpiryTime.ToString("ddd, dd MMM yyyy HH:mm:ss", CultureInfo.InvariantCulture) + "\r\n");
			sb.Append("X-Unsent: 1\r\n");
			sb.Append("MIME-Version: 1.0\r\n");
			sb.Append("Content-Type: text/html; charset=utf-8\r\n");
			sb.Append("\r\n");
			sb.Append(HTMLBody);
			File.WriteAllText(file, sb.ToString(), new UTF8Encoding(false));
			Console.WriteLine(file);
		}
	}
}
