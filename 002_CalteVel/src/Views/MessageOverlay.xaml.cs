/*
 * Code-behind for a message overlay control; it only loads its markup.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace CalteVel.Views
{
	public partial class MessageOverlay : UserControl
	{
		public MessageOverlay()
		{
			InitializeComponent();
		}
	}
}
