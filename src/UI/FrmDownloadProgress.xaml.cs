/*
 * Window whose content and behaviour come only from its XAML.
 */
using System.Windows;

namespace MenuOrderAdmin.UI {
    public partial class FrmDownloadProgress : Window {

        public FrmDownloadProgress() {
            InitializeComponent();
        }
    }
}
