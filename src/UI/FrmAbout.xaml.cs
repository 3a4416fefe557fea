/*
 * An about window that shows the running assembly's version in a label and closes when its button
 * is clicked.
 */
using System;
using System.Windows;
using System.Reflection;

namespace MenuOrderAdmin.UI
{
	/// <summary>
	/// Interaktionslogik für FrmAbout.xaml
	/// </summary>
	public partial class FrmAbout : Window
	{
		private void button1_Click(object sender, RoutedEventArgs e)
		{
			this.Close();
		}
		public FrmAbout()
		{
			// This must run before the label is set, because it creates lblVersion.
			this.InitializeComponent();

			// Setzen der Versionsnummer
			Assembly		l_Ass = Assembly.GetExecutingAssembly();
			Version			l_Version = l_Ass.GetName().Version;

			lblVersion.Content = "Version " + l_Version.ToString();

		}
	}
}
