/*
 * Code-behind for the main window. It creates the simulator view model as the DataContext and
 * disposes it when the window closes. It forwards list selection changes to the view model and
 * adds small input conveniences: Return moves focus downward, a focused text box selects its text,
 * and hyperlinks open through Process.Start. Clicking a column header sorts the PLC list's default
 * collection view. Repeated clicks on the same header flip the direction, and an arrow template
 * moves to the most recently clicked header.
 */
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;

namespace Melvonor.Modbus.Simulator
{
	/// <summary>
	/// Interaction logic for MainWindow.xaml
	/// </summary>
	public partial class MainWindow : Window
	{
		private ModbusSimulatorViewModel m_viewModel;

		public MainWindow()
		{
			InitializeComponent();
			m_viewModel = new ModbusSimulatorViewModel();
			DataContext = m_viewModel;
		}

		/// <summary>
		/// The field is cleared after Dispose so that a repeated Closing event returns early
		/// instead of disposing the view model a second time.
		/// </summary>
		private void Window_Closing(object sender, CancelEventArgs e)
		{
			if (m_viewModel == null)
			{
				return;
			}
			m_viewModel.Dispose();
			m_viewModel = null;
		}

		private void Hyperlink_Click(object sender, RoutedEventArgs e)
		{
			Hyperlink hyperlink = sender as Hyperlink;
			if (hyperlink == null)
			{
				return;
			}
			System.Diagnostics.Process.Start(hyperlink.NavigateUri.AbsoluteUri);
		}

		/// <summary>
		/// Only Return is acted on. The key is marked handled only when focus actually moved, so
		/// otherwise the text box still receives Return.
		/// </summary>
		private void txt_PreviewKeyDown(object sender, KeyEventArgs e)
		{
			if (e.Key != Key.Return)
			{
				return;
			}

			TextBox textBox = sender as TextBox;
			TraversalRequest request = new TraversalRequest(FocusNavigationDirection.Down);
			if (textBox != null)
			{
				if (textBox.MoveFocus(request))
				{
					e.Handled = true;
				}
			}
		}

		private void txt_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
		{
			TextBox textBox = sender as TextBox;
			if (textBox != null)
			{
				textBox.SelectAll();
			}
		}

		/// <summary>
		/// Only the deltas are passed on, so the view model must hold the accumulated selection
		/// itself.
		/// </summary>
		private void listPLCs_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			ViewModel.UpdateSelection(e.AddedItems.OfType<ModbusTCPIPViewModel>(), e.RemovedItems.OfType<ModbusTCPIPViewModel>());
		}

		private ModbusSimulatorViewModel ViewModel
		{
			get { return DataContext as ModbusSimulatorViewModel; }
		}

		private GridViewColumnHeader _lastHeaderClicked = null;
		private ListSortDirection _lastDirection = ListSortDirection.Ascending;

		/// <summary>
		/// A new header starts Ascending, and the same header clicked again toggles. For example, A
		/// gives Ascending, A again gives Descending, and then B gives Ascending. The Padding
		/// header, the filler past the last column, is ignored.
		/// </summary>
		void GridViewColumnHeaderClickedHandler(object sender, RoutedEventArgs e)
		{

			GridViewColumnHeader headerClicked = e.OriginalSource as GridViewColumnHeader;

			if (headerClicked != null && headerClicked.Role != GridViewColumnHeaderRole.Padding)
			{
				ListSortDirection direction;
				if (headerClicked != _lastHeaderClicked)
				{
					direction = ListSortDirection.Ascending;
				}
				else if (_lastDirection == ListSortDirection.Ascending)
				{
					direction = ListSortDirection.Descending;
				}
				else
				{
					direction = ListSortDirection.Ascending;
				}

				// The header text is used as the sort property path, so headers other than "Sim"
				// must match a property name of the items.
				var sortBy = headerClicked.Column.Header as string;
				if (sortBy == "Sim")
				{
					sortBy = nameof(ModbusTCPIPViewModel.Number);
				}

				Sort(sortBy, direction);

				if (direction == ListSortDirection.Ascending)
				{
					headerClicked.Column.HeaderTemplate = Resources["HeaderTemplateArrowUp"] as DataTemplate;
				}
				else
				{
					headerClicked.Column.HeaderTemplate = Resources["HeaderTemplateArrowDown"] as DataTemplate;
				}

				// Remove arrow from previously sorted header 
				if (_lastHeaderClicked != null && _lastHeaderClicked != headerClicked)
				{
					_lastHeaderClicked.Column.HeaderTemplate = null;
				}


				_lastHeaderClicked = headerClicked;
				_lastDirection = direction;
			}
		}

		/// <summary>
		/// Existing descriptions are cleared first, so only one column sorts at a time.
		/// </summary>
		private void Sort(string sortBy, ListSortDirection direction)
		{
			ICollectionView dataView =
			  CollectionViewSource.GetDefaultView(listPLCs.ItemsSource);

			dataView.SortDescriptions.Clear();
			SortDescription sd = new SortDescription(sortBy, direction);
			dataView.SortDescriptions.Add(sd);
			dataView.Refresh();
		}

		private void Window_Loaded(object sender, RoutedEventArgs e)
		{
			// Header clicks bubble up as Button.ClickEvent, so one handler on the list catches
			// clicks from every column header.
			listPLCs.AddHandler(Button.ClickEvent, new RoutedEventHandler(GridViewColumnHeaderClickedHandler));
		}
	}
}
