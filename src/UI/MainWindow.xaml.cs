/*
 * Runs the main window's actions around one CLunchConfiguration object. That object is read from
 * CLunchConfiguration.ConfigFileName when the file exists and created with defaults otherwise,
 * after the optional first command-line argument has been stored as the profile name. Import hands
 * a chosen Excel file to CExcelReader, whose log messages fill the log box, then uploads the
 * result to the intranet database and to the web service. The mail button passes one day's menus
 * from the web service to MailGenerator.
 */
using System;
using System.IO;
using System.Windows;
using MenuOrderAdmin.Business;
using Updater;

namespace MenuOrderAdmin.UI {
    /// <summary>
    /// Hauptfenster: Speiseplan-Import, Bestellmail, Optionen, Info und Update-Prüfung.
    /// </summary>
    public partial class MainWindow : Window {
        public CLunchConfiguration Config;

        public MainWindow() {
            InitializeComponent();

            // erstes Argument: Profilname
            string[] args = Environment.GetCommandLineArgs();
            // args[0] is the program path, so a profile name exists only from the second element
            // on.
            if (args.Length > 1) {
                CLunchConfiguration.ProfileName = args[1];
            }

            if (File.Exists(CLunchConfiguration.ConfigFileName)) {
                Config = CLunchConfiguration.Deserialize(CLunchConfiguration.ConfigFileName);
            }
            else {
                Config = new CLunchConfiguration();
            }

            dtpMailDate.SelectedDate = DateTime.Today;
        }

        /// <summary>
        /// A new service is built per call, so it always carries the URL and password of the
        /// current Config, even after the options dialog has replaced that object.
        /// </summary>
        private MenuOrderWebService createWebService() {
            MenuOrderWebService webService = new MenuOrderWebService();
            webService.URL = Config.WebServiceURL;
            webService.Password = Config.WebServicePassword;
            return webService;
        }

        private void LogMessage(string p_Message) {
            txtLog.AppendText(p_Message + Environment.NewLine);
            txtLog.ScrollToEnd();
        }

        private void btnImport_Click(object sender, RoutedEventArgs e) {
            Microsoft.Win32.OpenFileDialog openFileDialog = new Microsoft.Win32.OpenFileDialog();
            openFileDialog.Filter = "Excel-Dateien|*.xls;*.xlsx";
            openFileDialog.Title = "Speiseplan importieren";
            if (Config.ImportFile != "") {
                openFileDialog.InitialDirectory = Path.GetDirectoryName(Config.ImportFile);
                openFileDialog.FileName = Path.GetFileName(Config.ImportFile);
            }
            if (openFileDialog.ShowDialog() != true) {
                return;
            }

            txtLog.Clear();
            CExcelReader reader = new CExcelReader(Config);
            reader.OnLogMessage += LogMessage;
            reader.ShowDetails = chkShowDetails.IsChecked;
            // Any exception from parsing the filter, reading the file or either upload ends the
            // remaining steps and is logged. A failing intranet upload therefore also skips the
            // web service upload.
            try {
                reader.ImportSettings.LoadFromString(Config.ImportFilter);
                reader.LoadData(openFileDialog.FileName);
                if (reader.TblLunch != null) {
                    reader.UploadToIntranetDB();
                    reader.UploadToWebService();
                }
            }
            catch (Exception ex) {
                LogMessage("Fehler: " + ex.Message);
            }
        }

        private void btnMail_Click(object sender, RoutedEventArgs e) {
            MenuOrderWebService webService = createWebService();

            CLunchDayItem lunchDay = webService.GetLunch(dtpMailDate.SelectedDate ?? DateTime.Today);

            if (lunchDay == null) {
                MessageBox.Show("Fehler beim Abrufen der Menüs! " + webService.LastError, "Fehler");
            }
            else if (lunchDay.LunchItems.Count == 0) {
                MessageBox.Show("Für diesen Tag sind keine Menüs vorhanden.", "Bestellmail");
            }
            else {
                MailGenerator mailGenerator = new MailGenerator(Config, webService);
                mailGenerator.GenerateBody = Config.MailGenerateBody;
                mailGenerator.GenerateMail(lunchDay);
            }
        }

        private void btnOptions_Click(object sender, RoutedEventArgs e) {
            FrmOptions frmOptions = new FrmOptions();
            frmOptions.Owner = this;
            frmOptions.Config = Config;
            frmOptions.webService = createWebService();

            bool? result = frmOptions.ShowDialog();

            // "Importieren" ersetzt das Objekt
            Config = frmOptions.Config;
            // The object is taken over whatever the result, but written to the file only on true.
            // After a cancel it stays in use for this session unsaved.
            if (result == true) {
                CLunchConfiguration.Serialize(CLunchConfiguration.ConfigFileName, Config);
            }
        }

        private void btnAbout_Click(object sender, RoutedEventArgs e) {
            FrmAbout frmAbout = new FrmAbout();
            frmAbout.Owner = this;
            frmAbout.ShowDialog();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e) {
            // Skips the check while the last check plus UpdateCheckInterval hours still lies
            // ahead. With 24, a check at 08:00 yesterday blocks checks until 08:00 today.
            if (Config.LastUpdateCheck.AddHours(MenuOrderGlobals.UpdateCheckInterval) > DateTime.Now) {
                return;
            }

            UpdaterUI updater = new UpdaterUI(Config.UpdateChannel);
            updater.UserId = Config.UserId;
            if (updater.CheckUpdateAvailable() == TUpdateCheckResult.UpdateAvailable) {
                string[] args = Environment.GetCommandLineArgs();
                // Passes the arguments after the program path, joined by spaces (for example the
                // profile name). Without arguments the count is 0 and the string is empty.
                updater.AskForUpdate(String.Join(" ", args, 1, args.Length - 1));
            }

            // The time is stored for every result, Error included, so a failed check also waits a
            // full interval before it is tried again.
            Config.LastUpdateCheck = DateTime.Now;
            CLunchConfiguration.Serialize(CLunchConfiguration.ConfigFileName, Config);
        }
    }
}
