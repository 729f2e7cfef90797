using System.Windows;
using System.Windows.Controls;

namespace WEBSetupKB
{
	/// <summary>
	/// Interaction logic for UserControlExit.xaml
	/// </summary>
	public partial class UserControlExit : UserControl
	{
		private MainWindow win;

		public UserControlExit()
		{
			this.InitializeComponent();
		}
		
		private void UserControl_Loaded(object sender, RoutedEventArgs e)
		{
			// This reference will be used in programm when is necessary to throw back to previous UserControl
			win = (MainWindow)Window.GetWindow(this);
		}
		
		/// <summary>
		/// Returns to the page whose Name matches ucLast, sliding right to left; win is only set
		/// once Loaded has run, so a click before that would find it null.
		/// </summary>
		private void btnNo_Click(object sender, RoutedEventArgs e)
		{
			win.StackPanelLoadUC(win.ucList.Find(x => x.Name == win.ucLast.Name), MainWindow.Navigate.RightToLeft);
		}

		/// <summary>
		/// Confirming exit closes the whole application through the main window.
		/// </summary>
		private void btnYes_Click(object sender, RoutedEventArgs e)
		{
			win.CloseApplication();
		}
	}
}
