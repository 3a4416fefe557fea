/*
 * Shows the new version, the release date as dd.MM.yyyy and the change notes of a BaseUpdater
 * handed to SetInfo, and sets the dialog result to true for the update button and false for
 * cancel.
 */
using System.Windows;
using Updater;

namespace MenuOrderAdmin.UI {
    public partial class FrmUpdateInfo : Window {

        public FrmUpdateInfo() {
            InitializeComponent();
        }

        internal void SetInfo(BaseUpdater p_Updater) {
            lblVersion.Content = "Neue Version: " + p_Updater.LatestVersion;
            lblReleaseDate.Content = "Veröffentlicht am: " + p_Updater.ReleaseDate.ToString("dd.MM.yyyy");
            txtChanges.Text = p_Updater.LatestChanges;
        }

        private void btnUpdate_Click(object sender, RoutedEventArgs e) {
            this.DialogResult = true;
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e) {
            this.DialogResult = false;
        }
    }
}
