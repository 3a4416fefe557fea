/*
 * Adds a WPF progress window to the base updater. AskForUpdate shows an info dialog and, only if
 * the user confirms, calls RunUpdate, whose start and finish hooks open the progress window, feed
 * it percentages from the shared download client and close it again.
 */
using System.Net;
using MenuOrderAdmin.UI;
using Updater;

namespace MenuOrderAdmin.Business
{
	class UpdaterUI : BaseUpdater
	{
		FrmDownloadProgress	m_FrmDownload = null; 

		public UpdaterUI(string p_Name)
			: base(p_Name)
		{
		}

		protected override void DoStartUpdate()
		{
			if (m_FrmDownload == null)
				m_FrmDownload = new FrmDownloadProgress();
			m_FrmDownload.lblDownload.Content = "Download des Updates...";
			DownloadClient.DownloadProgressChanged+=new DownloadProgressChangedEventHandler(m_Client_DownloadProgressChanged);
			m_FrmDownload.Show();
		}

		protected override void DoFinishUpdate()
		{
			DownloadClient.DownloadProgressChanged-=new DownloadProgressChangedEventHandler(m_Client_DownloadProgressChanged);
			m_FrmDownload.Close();
		}

		private void m_Client_DownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
		{
			// Only writes when the percentage changed, so repeated events with the same value
			// leave the bar alone.
			if (m_FrmDownload != null && m_FrmDownload.pbrProgress.Value != e.ProgressPercentage)
				m_FrmDownload.pbrProgress.Value = e.ProgressPercentage;
		}

		public void AskForUpdate(string p_CmdLineArgs)
		{
			FrmUpdateInfo		l_UpdateDialog = new FrmUpdateInfo();
			l_UpdateDialog.SetInfo(this);

			bool? l_Result = l_UpdateDialog.ShowDialog();
			if (l_Result == true)
			{
				RunUpdate(p_CmdLineArgs);
			}
		}
	}
}
