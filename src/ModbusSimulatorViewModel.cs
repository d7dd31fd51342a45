#region using

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using GalaSoft.MvvmLight.Command;

#endregion

namespace Melvonor.Modbus.Simulator
{
  /// <summary>
  /// PLC VM that exposes the data in the master view
  /// </summary>
  public sealed class ModbusSimulatorViewModel : PropertyNotificationObject, IDisposable
  {
    #region Private members

    private const int MaxPLCNumber = 10000;
    private const int UnlockMaxPLCNumber = 10;
    private const string PLCNumberPropertyName = "PLCNumber";
    private const string PortNumberBasePropertyName = "PortNumberBase";
    private const string IsStoppedAndNotProcessingPropertyName = "IsStoppedAndNotProcessing";

    /// <summary>
    /// Both lists are built once per process from localized strings and shared by all instances.
    /// </summary>
    private static readonly IList<ValueViewModel<ModbusConnectionType>> s_connectionTypes = PopulateConnectionTypes();
    private static readonly IList<ValueViewModel<ModbusProtocolType>> s_protocolTypes = PopulateProtocolTypes();
    public const double SimulatorMinimumTimerInterval = 100.0;

    private int m_plcNumber = 1;
    private int m_portNumberBase = 502;

    private bool m_isStarted;
    private bool m_processing;

    private RelayCommand m_startStopCommand;

    private ObservableCollection<ModbusTCPIPViewModel> m_plcList = new ObservableCollection<ModbusTCPIPViewModel>();
    private ModbusTCPIPViewModel m_selectedPlc;
    private ModbusConnectionType m_selectedConnectionType;
    private ModbusProtocolType m_selectedProtocolType;

    private MultiSelectionAggregator m_aggregator;

    private Timer m_simulatorTimer;

    #endregion

    #region constructor

    /// <summary>
    /// Initializes a new instance of the <see cref="ModbusSimulatorViewModel"/> class. 
    /// Calls the properties to validate data and the needed commands
    /// </summary>
    public ModbusSimulatorViewModel()
    {
      // The command is available only when no property has validation errors and no start or stop
      // is in progress.
      m_startStopCommand = new RelayCommand(StartStop, () => !HasErrors && !Processing);
      m_aggregator = new MultiSelectionAggregator();
    }

    #endregion

    #region private methods

    /// <summary>
    /// Elapses the m_simulator timer.
    /// </summary>
    /// <param name="sender">The sender.</param>
    /// <param name="e">The <see cref="System.Timers.ElapsedEventArgs"/> instance containing the event data.</param>
    private void m_simulatorTimer_Elapsed(object sender, ElapsedEventArgs e)
    {
      // PLCs need to have their memory updated
      foreach (ModbusTCPIPViewModel plc in this.m_plcList.Where(plc => plc.Randomize))
      {
        plc.Tick();
      }

      // AutoReset is false, so the timer is re-armed only after every randomized PLC has ticked. A
      // slow pass delays the next one rather than overlapping it. This handler runs on a
      // thread-pool thread, not the UI thread.
      this.m_simulatorTimer.Enabled = true;
    }

    #endregion

    #region public methods

    /// <summary>
    /// Gets the start stop command.
    /// </summary>
    /// <value>
    /// The start stop command.
    /// </value>
    public RelayCommand StartStopCommand
    {
      get
      {
        return m_startStopCommand;
      }
    }

    /// <summary>
    /// Starts or stops the communication between the DRIVER and PLC's tags. The button changes its label.
    /// </summary>
    private async void StartStop()
    {
      try
      {
        // While Processing is true the command cannot execute, so a second click cannot start or
        // stop again until this call finishes.
        this.Processing = true;
        // Awaited on the caller's context, so the flags below change on the UI thread.
        if (this.IsStarted)
        {
          await this.StopAsync();
        }
        else
        {
          await this.StartAsync();
        }
      }
      finally
      {
        // This is reset in finally, so the command is re-enabled even if StartAsync or StopAsync
        // throws.
        this.Processing = false;
      }
    }

    /// <summary>
    /// Starts the simulation by generating the PLCs
    /// </summary>
    private async Task StartAsync()
    {
      ModbusTCPIPViewModel[] plcCollection = { };
      try
      {
        this.m_aggregator.Initialize();

        // The static port base is set before any PLC is created or started.
        TcpPortPool.PortNumberBase = this.PortNumberBase;

        plcCollection = new ModbusTCPIPViewModel[this.PLCNumber];
        this.PLCList.Clear();
        for (int i = 0; i < this.PLCNumber; i++)
        {
          // PLC identifiers are 1-based, so the first PLC is 1 and the last equals PLCNumber.
          ModbusTCPIPViewModel plc = new ModbusTCPIPViewModel(i + 1, this.SelectedProtocolType);

          plcCollection[i] = plc;
        }

        // All PLCs start concurrently. If any start throws, the catch below runs: PLCList stays
        // cleared, the timer is not begun, and IsStarted remains false.
        await Task.WhenAll(plcCollection.Select(plc => plc.StartAsync()));
        // The filled collection replaces the list in one assignment, so the view sees a single
        // change instead of one per PLC.
        this.PLCList = new ObservableCollection<ModbusTCPIPViewModel>(plcCollection);

        this.SelectedPLC = plcCollection.FirstOrDefault();
      }
      catch (Exception e)
      {
        // The PLCs that did start release their ports, and the aggregator is emptied for the next
        // start.
        foreach (ModbusTCPIPViewModel plc in plcCollection.Where(plc => plc != null))
        {
          plc.Dispose();
        }
        this.m_aggregator.Clear();

        string errorMessage = string.Format(Localization.GetResourceString("startSimulationErrorMsg"), e.ToString());
        MessageBox.Show(errorMessage, Localization.GetResourceString("startDialogTitle"), MessageBoxButton.OK);
        return;
      }

      // Initiates the PLCs random generation to emulates addressed we want the DRIVER to read
      this.BeginSimulatorTimer();

      this.IsStarted = true;
    }

    /// <summary>
    /// Stops this instance.
    /// </summary>
    private async Task StopAsync()
    {
      // The timer is ended before the PLCs are stopped and disposed, so no new update pass is
      // scheduled against them.
      this.EndSimulatorTimer();

      try
      {
        await Task.WhenAll(this.m_plcList.Select(plc => plc.StopAsync()));

        foreach (ModbusTCPIPViewModel plc in this.m_plcList)
        {
          plc.Dispose();
        }

        this.m_plcList.Clear();
      }
      catch (Exception e)
      {
        string errorMessage = string.Format(Localization.GetResourceString("stopSimulationErrorMsg"), e.ToString());
        MessageBox.Show(errorMessage, Localization.GetResourceString("stopDialogTitle"), MessageBoxButton.OK);
        return;
      }
      finally
      {
        // The aggregator is cleared even when stopping fails. In that case IsStarted stays true,
        // so the next command invocation attempts Stop again.
        this.m_aggregator.Clear();
      }

      this.IsStarted = false;
    }

    /// <summary>
    /// Updates the selection.
    /// </summary>
    /// <param name="addedItems">The added items.</param>
    /// <param name="removedItems">The removed items.</param>
    public void UpdateSelection(IEnumerable<ModbusTCPIPViewModel> addedItems, IEnumerable<ModbusTCPIPViewModel> removedItems)
    {
      this.m_aggregator.UpdateSelection(addedItems, removedItems);
    }
    #endregion

    #region public properties

    /// <summary>
    /// Gets the title of the demo.
    /// </summary>
    /// <value>
    /// The title of the demo.
    /// </value>
    public static string Title
    {
      get
      {
        Version version = Assembly.GetExecutingAssembly().GetName().Version;
        // Minor is padded to two digits and build to three, using the invariant culture. For
        // example, version 1.2.34 becomes "1.02.034".
        var versionString = string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0}.{1:00}.{2:000}", version.Major, version.Minor, version.Build);
        return string.Format(System.Globalization.CultureInfo.InvariantCulture, Localization.GetResourceString("modsimDemoTitle"), versionString);
      }
    }

    /// <summary>
    /// Gets or sets a value indicating whether this instance is processing.
    /// </summary>
    /// <value>
    /// <c>true</c> if this instance is processing; otherwise, <c>false</c>.
    /// </value>
    public bool Processing
    {
      get
      {
        return m_processing;
      }
      set
      {
        if (SetProperty(ref m_processing, value))
        {
          // Both dependents change with this flag: the combined state property and the command's
          // availability.
          OnPropertyChanged(IsStoppedAndNotProcessingPropertyName);
          StartStopCommand.RaiseCanExecuteChanged();
        }
      }
    }

    /// <summary>
    /// Gets or sets the PLC number.
    /// </summary>
    public int PLCNumber
    {
      get
      {
        return m_plcNumber;
      }
      set
      {
        SetProperty(ref m_plcNumber, value, PLCNumberPropertyName);
      }
    }

    /// <summary>
    /// Gets or sets the PortNumberBase. This is the initial port that is assigned to the first plc.
    /// </summary>
    public int PortNumberBase
    {
      get
      {
        return m_portNumberBase;
      }
      set
      {
        SetProperty(ref m_portNumberBase, value, PortNumberBasePropertyName);
      }
    }

    /// <summary>
    /// Gets or sets a value indicating whether [is started].
    /// </summary>
    /// <value>
    /// <c>true</c> if [is started]; otherwise, <c>false</c>.
    /// </value>
    public bool IsStarted
    {
      get
      {
        return m_isStarted;
      }
      set
      {
        if (SetProperty(ref m_isStarted, value))
        {
          // IsStoppedAndNotProcessing depends on this flag, so its change notification is raised
          // here.
          OnPropertyChanged(IsStoppedAndNotProcessingPropertyName);
        }
      }
    }

    /// <summary>
    /// Gets a value indicating whether this instance is stopped and not processing.
    /// </summary>
    /// <value>
    ///   <c>true</c> if this instance is stopped and not processing; otherwise, <c>false</c>.
    /// </value>
    public bool IsStoppedAndNotProcessing
    {
      get
      {
        // This is derived from both flags, so the setters of IsStarted and Processing raise its
        // change notification themselves.
        return !this.m_isStarted && !this.m_processing;
      }
    }

    /// <summary>
    /// Gets a value indicating whether this instance has item selected.
    /// </summary>
    /// <value>
    /// <c>true</c> if this instance has item selected; otherwise, <c>false</c>.
    /// </value>
    public bool HasItemSelected
    {
      get
      {
        return this.SelectedPLC != null;
      }
    }

    /// <summary>
    /// Gets the PLC list.
    /// </summary>
    public ObservableCollection<ModbusTCPIPViewModel> PLCList
    {
      get
      {
        return m_plcList;
      }
      private set
      {
        SetProperty(ref m_plcList, value);
      }
    }

    /// <summary>
    /// Gets or sets the selected plc.
    /// </summary>
    public ModbusTCPIPViewModel SelectedPLC
    {
      get
      {
        return m_selectedPlc;
      }
      set
      {
        if (SetProperty(ref m_selectedPlc, value))
        {
          // HasItemSelected is derived from this property, so its change notification follows any
          // change in selection.
          OnPropertyChanged("HasItemSelected");
        }
      }
    }

    /// <summary>
    /// Gets the aggregator.
    /// </summary>
    public MultiSelectionAggregator Aggregator
    {
      get
      {
        return m_aggregator;
      }
    }

    /// <summary>
    /// Gets or sets the type of the selected connection.
    /// </summary>
    /// <value>
    /// The type of the selected connection.
    /// </value>
    public ModbusConnectionType SelectedConnectionType
    {
      get
      {
        return m_selectedConnectionType;
      }
      set
      {
        SetProperty(ref m_selectedConnectionType, value);
      }
    }

    /// <summary>
    /// Gets or sets the type of the selected protocol.
    /// </summary>
    /// <value>
    /// The type of the selected protocol.
    /// </value>
    public ModbusProtocolType SelectedProtocolType
    {
      get
      {
        return m_selectedProtocolType;
      }
      set
      {
        SetProperty(ref m_selectedProtocolType, value);
      }
    }

    /// <summary>
    /// Gets the supported connection types.
    /// </summary>
    /// <value>
    /// The supported connection types.
    /// </value>
    public static IList<ValueViewModel<ModbusConnectionType>> SupportedConnectionTypes
    {
      get
      {
        return s_connectionTypes;
      }
    }

    /// <summary>
    /// Gets the supported protocol types.
    /// </summary>
    /// <value>
    /// The supported protocol types.
    /// </value>
    public static IList<ValueViewModel<ModbusProtocolType>> SupportedProtocolTypes
    {
      get
      {
        return s_protocolTypes;
      }
    }
    #endregion

    private void BeginSimulatorTimer()
    {
      // Cleanups possible consumer
      this.EndSimulatorTimer();

      // Use one timer to update all plcs to avoid locking or creating too many threads
      this.m_simulatorTimer = new Timer();
      // A single-shot timer that the Elapsed handler re-enables keeps at most one update pass in
      // flight across all PLCs.
      this.m_simulatorTimer.AutoReset = false;
      // Fixed at 100 ms; this is the pause between the end of one pass and the start of the next.
      this.m_simulatorTimer.Interval = SimulatorMinimumTimerInterval;
      this.m_simulatorTimer.Elapsed += new ElapsedEventHandler(this.m_simulatorTimer_Elapsed);
      this.m_simulatorTimer.Enabled = true;
      this.m_simulatorTimer.Start();
    }

    private void EndSimulatorTimer()
    {
      if (this.m_simulatorTimer == null)
      {
        return;
      }

      // Cleanups possible consumer
      this.m_simulatorTimer.Enabled = false;
      this.m_simulatorTimer.Stop();
      this.m_simulatorTimer.Elapsed -= new ElapsedEventHandler(this.m_simulatorTimer_Elapsed);
      this.m_simulatorTimer.Dispose();
      this.m_simulatorTimer = null;
    }

    /// <summary>
    /// Validates the port number base.
    /// </summary>
    /// <param name="propertyName">Name of the property.</param>
    private void ValidatesPortNumberBase(string propertyName)
    {
      List<string> errorsCollection;
      // An existing error list is reused and emptied, so each validation replaces the property's
      // previous errors rather than adding to them.
      if (!Errors.TryGetValue(propertyName, out errorsCollection))
      {
        errorsCollection = new List<string>();
      }
      else
      {
        errorsCollection.Clear();
      }

      // Only values below 1 are rejected; no upper port bound is checked here.
      if (PortNumberBase < 1)
      {
        errorsCollection.Add(Localization.GetResourceString("positiveNumberErrorMsg"));
      }

      // Assign the Error Message
      Errors[propertyName] = errorsCollection;

      // Notifies Errors, also when none is left, so the view takes down an earlier one
      NotifyErrorsAndCommands(propertyName);
    }

    /// <summary>
    /// Validates the PLC number.
    /// </summary>
    /// <param name="propertyName">Name of the property.</param>
    private void ValidatesPLCNumber(string propertyName)
    {
      List<string> errorsCollection;
      if (!Errors.TryGetValue(propertyName, out errorsCollection))
      {
        errorsCollection = new List<string>();
      }
      else
      {
        errorsCollection.Clear();
      }

      // Limits are checked from high to low: above 10000 gives the hard-limit message, and 11 to
      // 10000 gives the unlock message. With the check below, only 1 to 10 passes. For example, 50
      // yields only the unlock message, and 0 yields only the positive-number message.
      if (PLCNumber > MaxPLCNumber)
      {
        errorsCollection.Add(string.Format(Localization.GetResourceString("plcLimitErrorMsg"), MaxPLCNumber));
      }
      else if (PLCNumber > UnlockMaxPLCNumber)
      {
        errorsCollection.Add(string.Format(Localization.GetResourceString("plcLimitUnlockErrorMsg"), UnlockMaxPLCNumber));
      }

      // This check is separate from the limit checks above, so a value below 1 always gets this
      // message.
      if (PLCNumber < 1)
      {
        errorsCollection.Add(Localization.GetResourceString("positiveNumberErrorMsg"));
      }

      // Assign the Error Message
      Errors[propertyName] = errorsCollection;

      // Notifies Errors, also when none is left, so the view takes down an earlier one
      NotifyErrorsAndCommands(propertyName);
    }

    /// <summary>
    /// Notifies the errors and commands.
    /// </summary>
    /// <param name="propertyName">Name of the property.</param>
    private void NotifyErrorsAndCommands(string propertyName)
    {
      NotifyErrorsChanged(propertyName);
    }

    /// <summary>
    /// A single entry: TCP/IP is the only connection type offered.
    /// </summary>
    private static IList<ValueViewModel<ModbusConnectionType>> PopulateConnectionTypes()
    {
      return new[]
             {
                 new ValueViewModel<ModbusConnectionType>(Localization.GetResourceString("cbTcpIpConnectionType"), ModbusConnectionType.TcpIpConnection)
             };
    }

    /// <summary>
    /// Both protocols are offered. The selected one is passed to each PLC when the simulation
    /// starts.
    /// </summary>
    private static IList<ValueViewModel<ModbusProtocolType>> PopulateProtocolTypes()
    {
      return new[]
             {
                 new ValueViewModel<ModbusProtocolType>(Localization.GetResourceString("cbModbusRtuProtocolType"), ModbusProtocolType.ModbusRtu),
                 new ValueViewModel<ModbusProtocolType>(Localization.GetResourceString("cbModbusTcpProtocolType"), ModbusProtocolType.ModbusTcp)
             };
    }

    #region PropertyNotificationObject implementation

    /// <summary>
    /// Called when a property is validated.
    /// </summary>
    /// <param name="propertyName">Name of the property.</param>
    protected override void OnValidate(string propertyName)
    {
      switch (propertyName)
      {
        case PLCNumberPropertyName:
          ValidatesPLCNumber(propertyName);
          break;

        case PortNumberBasePropertyName:
          ValidatesPortNumberBase(propertyName);
          break;
      }

      // The command's availability is re-evaluated after every validation, whatever property
      // triggered it.
      StartStopCommand.RaiseCanExecuteChanged();
    }

    #endregion

    #region IDisposable implementation
    /// <summary>
    /// The timer is ended first, then StopAsync is started without awaiting. Dispose returns before
    /// the PLCs have finished stopping.
    /// </summary>
    public void Dispose()
    {
      this.EndSimulatorTimer();

      // Need to not block the main thread
      this.StopAsync();
    }
    #endregion
  }

  /// <summary>
  /// View Model for a Value Representation
  /// </summary>
  /// <typeparam name="T"></typeparam>
  public class ValueViewModel<T> : Tuple<string, T>
  {
    /// <summary>
    /// Because this derives from Tuple, two instances compare equal when both label and value
    /// match.
    /// </summary>
    public ValueViewModel(string label, T value)
      : base(label, value)
    {
    }

    public string Label
    {
      get
      {
        return Item1;
      }
    }

    public T Value
    {
      get
      {
        return Item2;
      }
    }
  }
}
