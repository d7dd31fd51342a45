/*
 * Defines one routed command that writes a value into the object behind a list view row. The
 * static constructor binds the command to the ListViewItem class, so execution reaches
 * WriteExecuted with the row as sender. The handler converts the command parameter to a ushort for
 * register rows or to a bool for coil rows, and assigns it through that row's multi-selection
 * proxy.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Melvonor.Modbus.Simulator
{
    public static class GlobalCommands
    {
        private static ICommand s_writeCommand;

        static GlobalCommands()
        {
            s_writeCommand = new RoutedUICommand();
            CommandManager.RegisterClassCommandBinding(typeof(ListViewItem), new CommandBinding(s_writeCommand, WriteExecuted));
        }

        public static ICommand WriteCommand { get { return s_writeCommand; } }

        private static void WriteExecuted(object sender, ExecutedRoutedEventArgs args)
        {
            var listViewItem = sender as ListViewItem;
            if (listViewItem == null) return;

            var registerValue = listViewItem.DataContext as MultiSelectionModbusValueProxy<ushort>;
            if (registerValue != null)
            {
                try
                {
                    // A text parameter that is not a number gives a FormatException, and a number
                    // outside 0..65535 an OverflowException; both show the same message.
                    registerValue.Value = Convert.ToUInt16(args.Parameter);
                }
                catch (Exception e) when (e is FormatException || e is OverflowException)
                {
                    MessageBox.Show(Localization.GetResourceString("writeCommandUShortErrorMsg"), ModbusSimulatorViewModel.Title, MessageBoxButton.OK, MessageBoxImage.Exclamation);
                }

                // The event is marked handled even after a conversion error, so the command goes
                // no further once a register row has taken it.
                args.Handled = true;
                return;
            }


            var coilValue = listViewItem.DataContext as MultiSelectionModbusValueProxy<bool>;
            // A row bound to neither proxy type leaves the event unhandled.
            if (coilValue == null) return;

            coilValue.Value = Convert.ToBoolean(args.Parameter);
            args.Handled = true;
        }
    }
}
