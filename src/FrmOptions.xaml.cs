/*
 * Options dialog that shows and edits a CLunchConfiguration and manages the web service's fixed
 * menus. Window_Loaded copies Config into the controls. SaveSettings copies them back; OK and
 * Accept both call it, and only OK closes the dialog. The caller must set Config and webService
 * before the window loads. Every web call first runs setupWebServiceConfig, so it uses the URL and
 * password currently typed in, even if unsaved. Loaded fixed menus are bound to the grid. A double
 * click copies a row into the edit boxes, and add or delete then reloads the grid.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Data;
using MenuOrderAdmin.Business;

namespace MenuOrderAdmin
{
    /// <summary>
    /// Interaction logic for FrmOptions.xaml
    /// </summary>
    public partial class FrmOptions : Window
    {
        /// <summary>
        /// Fixed menus from the last load; bound to the grid only when that load reported no error.
        /// </summary>
        private DataTable m_tblFixMenus;
        /// <summary>
        /// Last accepted sort order text, restored when an invalid entry is typed.
        /// </summary>
        private string m_sSortOrderOldValue = "";
        /// <summary>
        /// Dereferenced by LoadSettings on load, so it must be set before the window is shown;
        /// importing replaces it.
        /// </summary>
        public CLunchConfiguration Config;
        /// <summary>
        /// Its URL and Password are overwritten from the text boxes before every web call.
        /// </summary>
        public MenuOrderWebService webService;

        public FrmOptions() {
            InitializeComponent();
        }

        private void LoadSettings() {
            this.txtDBName.Text = Config.DBName;
            this.txtDBServerName.Text = Config.DBServerName;
            this.txtDBUserName.Text = Config.DBUserName;
            this.txtPass.Password = Config.DBPass;

            this.txtWebServiceURL.Text = Config.WebServiceURL;
            this.txtWebServicePassword.Password = Config.WebServicePassword;

            this.txtSubject.Text = Config.MailSubject;
            this.txtRecipients.Text = Config.MailRecipients;
            this.txtBCCRecipients.Text = Config.MailBCCRecipients;
            this.txtMailContent.Text = Config.MailContent;
            this.chkMailGenerateBody.IsChecked = Config.MailGenerateBody;
            this.txtMailExpiryHour.Text = Config.MailExpiryHour.ToString();
            this.txtLunchSiteURL.Text = Config.LunchSiteURL;
            this.txtMailSender.Text = Config.MailSender;

            // Ticked only for an offset of exactly -1; saving writes back only -1 or 0.
            this.chkMailPriorDay.IsChecked = Config.MailDayOffset == -1;

            this.txtImportFilter.Text = Config.ImportFilter;

            // Selects the item whose text equals the stored channel; with no match the selection
            // stays unchanged.
            foreach (ComboBoxItem cbItem in cboUpdateChannel.Items) {
                if (cbItem.Content.ToString() == Config.UpdateChannel) {
                    cboUpdateChannel.SelectedValue = cbItem;
                    break;
                }
            }

            // A stored password triggers an immediate fixed menu load, so opening the dialog
            // contacts the service.
            if (Config.WebServicePassword != "" && Config.WebServicePassword != null) {
                btnLoad_Click(null, null);
            }

        }

        private void SaveSettings() {
            Config.DBName = this.txtDBName.Text;
            Config.DBServerName = this.txtDBServerName.Text;
            Config.DBUserName = this.txtDBUserName.Text;
            Config.DBPass = this.txtPass.Password;

            Config.WebServiceURL = this.txtWebServiceURL.Text;
            Config.WebServicePassword = this.txtWebServicePassword.Password;

            Config.MailSubject = this.txtSubject.Text;
            Config.MailRecipients = this.txtRecipients.Text ;
            Config.MailBCCRecipients = this.txtBCCRecipients.Text;
            Config.MailContent = this.txtMailContent.Text;
            Config.LunchSiteURL = this.txtLunchSiteURL.Text;
            Config.MailSender = this.txtMailSender.Text;
            Config.ImportFilter = this.txtImportFilter.Text;

            Config.UpdateChannel = ((ComboBoxItem)cboUpdateChannel.SelectedValue).Content.ToString();

            // An indeterminate (null) checkbox counts as true.
            Config.MailGenerateBody = this.chkMailGenerateBody.IsChecked ?? true;

            int iHour;

            // Text that fails to parse, such as "abc" or an empty box, falls back to 10; there is
            // no range check, so "25" is stored as 25.
            if (!int.TryParse(this.txtMailExpiryHour.Text, out iHour)) {
                iHour = 10;
            }

            // The comparison binds first, so this reads as IsChecked ?? false: ticked gives -1,
            // unticked or null gives 0.
            if (this.chkMailPriorDay.IsChecked ?? false == true) {
                Config.MailDayOffset = -1;
            }
            else {
                Config.MailDayOffset = 0;
            }

            Config.MailExpiryHour = iHour;
        }

        private void bntOk_Click(object sender, RoutedEventArgs e) {
            SaveSettings();

            this.DialogResult = true;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e) {
            LoadSettings();
        }

        /// <summary>
        /// Closes without saving here; anything already written by Accept stays in Config.
        /// </summary>
        private void btnCancel_Click(object sender, RoutedEventArgs e) {
            this.DialogResult = false;
        }

        private void btnLoad_Click(object sender, RoutedEventArgs e) {
            LoadFixMenus();
        }

        private void LoadFixMenus() {
            setupWebServiceConfig();

            this.m_tblFixMenus = webService.LoadFixMenus();

            // An empty LastError means success; on error the grid keeps its previous data.
            if (webService.LastError != "") {
                MessageBox.Show(webService.LastError, "Fehler beim Laden der fixen Menüs");
            }
            else {
                this.grdFixMenus.DataContext = m_tblFixMenus;
            }
            
        }

        private void grdFixMenus_MouseDoubleClick(object sender, MouseButtonEventArgs e) {

            // Only double clicks on an element whose parent is a DataGridCell fill the edit boxes,
            // so clicks elsewhere in the grid do nothing.
            IInputElement elem = e.MouseDevice.DirectlyOver;
            if (elem != null && elem is FrameworkElement) {

                if (((FrameworkElement)elem).Parent is DataGridCell) {

                    DataGrid grd = sender as DataGrid;
                    // Exactly one selected row is required.
                    if (grd != null && grd.SelectedItems != null && grd.SelectedItems.Count == 1) {
                        DataRowView rv = grd.SelectedItem as DataRowView;
                        if (rv != null) {
                            DataRow row = rv.Row;

                            this.txtMenuId.Text = row["MenuId"].ToString();
                            this.txtMenuName.Text = row["MenuName"].ToString();
                            this.txtSortOrder.Text = row["SortOrder"].ToString();
                        }
                    }
                }
            }
            // Marked handled in every case.
            e.Handled = true;
        }

        private void btnAdd_Click(object sender, RoutedEventArgs e) {
            setupWebServiceConfig();

            short iSort = 0;
            // TryParse leaves 0 on failure, so an empty box sends sort order 0.
            short.TryParse(txtSortOrder.Text, out iSort);
            
            // On success the grid is reloaded to show the change; on failure the status shows
            // LastError.
            if (webService.AddFixMenu(this.txtMenuId.Text, this.txtMenuName.Text, iSort) == true) {
                this.lblStatus.Content = "Ok";
                LoadFixMenus();                
            }
            else {
                this.lblStatus.Content = "Fehler: " + webService.LastError;
            }
            
        }

        private void btnDelete_Click(object sender, RoutedEventArgs e) {
            setupWebServiceConfig();

            // Deletes by whatever id is in txtMenuId, usually filled by a double click.
            if (webService.DeleteFixMenu(this.txtMenuId.Text) == true) {
                this.lblStatus.Content = "Ok";
                LoadFixMenus();
            }
            else {
                this.lblStatus.Content = "Fehler: " + webService.LastError;
            }
        }

        private void cmdGetConfig_Click(object sender, RoutedEventArgs e) {
            setupWebServiceConfig();

            LunchSvcConfig cfg = webService.GetConfig();

            if (webService.LastError != "") {
                MessageBox.Show("Fehler beim Abrufen der Konfiguration! " + webService.LastError, "Fehler");
            }
            else {
                // Only the controls change; Config is updated when the settings are saved.
                this.txtMailExpiryHour.Text = cfg.OrderHourTo.ToString();

                this.txtMailSender.Text = cfg.OrderMail;

                // A null ImportXml keeps the current filter text.
                if (cfg.ImportXml != null) {
                    this.txtImportFilter.Text = cfg.ImportXml;
                }

                MessageBox.Show("Konfiguration abgerufen!", "Erfolgreich");
            }

        }

        private void btnAccept_Click(object sender, RoutedEventArgs e) {
            // Saves without closing the dialog.
            SaveSettings();
        }

        private void txtSortOrder_TextChanged(object sender, TextChangedEventArgs e) {
            // An empty box is allowed and clears the remembered value.
            if (String.IsNullOrEmpty(((TextBox)sender).Text)) {
                m_sSortOrderOldValue = "";
                return;
            }

            // short wie in btnAdd_Click, damit keine Eingabe angenommen wird, die dort zu 0 würde
            short test = 0;
            bool bOk = short.TryParse(((TextBox)sender).Text, out test);

            // E.g. "12" is accepted, while "-3" or "40000" (above short's 32767) revert to the
            // previous text with the caret at the end. Setting Text raises this handler again with
            // the old value, which passes.
            if ((bOk) && (test >= 0)) {
                m_sSortOrderOldValue = ((TextBox)sender).Text;
            }
            else {
                ((TextBox)sender).Text = m_sSortOrderOldValue;
                ((TextBox)sender).SelectionStart = ((TextBox)sender).Text.Length;
            }

        }

        private void btnDeleteFromToday_Click(object sender, RoutedEventArgs e) {
            setupWebServiceConfig();

            // Deletes from today's date; success is judged only by LastError.
            webService.DeleteFromDate(DateTime.Today);

            if (webService.LastError != "") {
                MessageBox.Show("Fehler beim Löschen! " + webService.LastError, "Fehler");
            }
            else {
                MessageBox.Show("Menüs gelöscht!", "Erfolgreich");
            }
        }

        private void btnExportSettings_Click(object sender, RoutedEventArgs e) {
            Microsoft.Win32.SaveFileDialog saveFileDialog = new Microsoft.Win32.SaveFileDialog();
            saveFileDialog.Filter = "MenuOrderAdmin Einstellungen|*.xml";
            saveFileDialog.Title = "Einstellungen exportieren";
            if (saveFileDialog.ShowDialog() == true) {
                // Writes the in-memory Config, not edits still unsaved in the controls.
                CLunchConfiguration.Serialize(saveFileDialog.FileName, Config);

            }
        }

        private void btnImportSettings_Click(object sender, RoutedEventArgs e) {
            Microsoft.Win32.OpenFileDialog openFileDialog = new Microsoft.Win32.OpenFileDialog();
            openFileDialog.Filter = "MenuOrderAdmin Einstellungen|*.xml";
            openFileDialog.Title = "Einstellungen importieren";

            if (openFileDialog.ShowDialog() == true) {
                // The new object replaces Config, so OK later saves into it.
                Config = CLunchConfiguration.Deserialize(openFileDialog.FileName);
                LoadSettings();
            }
        }

        private void setupWebServiceConfig() {
            // Taken from the controls rather than from Config.
            webService.URL = txtWebServiceURL.Text;
            webService.Password = txtWebServicePassword.Password;
        }
    }
}
