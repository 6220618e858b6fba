/*
 * Starts the WPF application with HALWindow.xaml as its startup window.
 */
using System;
using System.Resources;
using System.Windows;

namespace PelvoTia
{
	public class App : Application
	{
		[System.Diagnostics.DebuggerNonUserCode]
		public void InitializeComponent()
		{
			this.StartupUri = new System.Uri("HALWindow.xaml", System.UriKind.Relative);
		}

		[System.STAThreadAttribute()]
		[System.Diagnostics.DebuggerNonUserCode()]
		public static void Main()
		{
			App app = new PelvoTia.App();
			// Sets StartupUri, which Run needs to open the first window.
			app.InitializeComponent();
			app.Run();
		}
	}
}
