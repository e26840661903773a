using System.Windows;

namespace SoltaTix
{
	/// <summary>
	/// Shows the licence text (the string resource EulaDialog_Text) until it is closed.
	/// </summary>
	public partial class EulaDialog : Window
	{
		public EulaDialog()
		{
			InitializeComponent();
		}

		private void ButtonOk_Click(object sender, RoutedEventArgs e)
		{
			Close();
		}
	}
}
