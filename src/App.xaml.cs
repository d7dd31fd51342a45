using System.Windows;

namespace Melvonor.Modbus.Simulator
{
	/// <summary>
	/// Interaction logic for App.xaml
	/// </summary>
	public partial class App : Application
	{
	}
}
