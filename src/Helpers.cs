/*
 * Holds the WPF support around the simulator's view models: value conversion, batched collection
 * notification, resource lookup, and a notification base class with validation.
 * MultiSelectionAggregator stands in for a set of selected ModbusTCPIPViewModel instances.
 * UpdateSelection passes the added and removed view models to one property proxy per shared
 * setting, and to one MultiSelectionModbusValueProxy per coil or register index. Each value proxy
 * keys the matching value of every selected view model by that view model's Number, and it shows a
 * value only when all of them agree. Initialize must run before UpdateSelection, because
 * UpdateItems walks only the slots that already exist.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Data;

namespace Melvonor.Modbus.Simulator
{
    /// <summary>
    /// One-way inversion: a null input gives false, and ConvertBack throws NotSupportedException,
    /// so a binding that uses this converter must not write back.
    /// </summary>
    [ValueConversion(typeof(bool), typeof(bool))]
    public class BoolToOppositeBoolConverter : IValueConverter
    {
        #region IValueConverter Members

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value == null) return false;
            if (targetType != typeof(bool) && targetType != typeof(object)) throw new InvalidOperationException("The target must be a boolean");

            return !(bool)value;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }

        #endregion
    }

    /// <summary>
    /// While DeferNotification is true, both overrides below swallow every event, so the per-item
    /// events raised by Add and Remove are dropped and the batch methods raise a single summary
    /// afterwards.
    /// </summary>
    public class BulkObservableCollection<T> : System.Collections.ObjectModel.ObservableCollection<T>
    {
        protected bool DeferNotification { get; set; }

        public void RemoveRange(IEnumerable<T> collection)
        {
            // Turns the input into a list once, so it can be counted, iterated and passed as the
            // event's item list without running a lazy query several times.
            var itemsToRemove = collection as IList<T> ?? collection.ToList();
            if (itemsToRemove.Count < 1) return;

            DeferNotification = true;

            foreach (var item in itemsToRemove) Remove(item);

            DeferNotification = false;

            // Raised only after the flag is cleared, otherwise these summary events would be
            // swallowed too.
            OnPropertyChanged(new PropertyChangedEventArgs("Count"));
            OnPropertyChanged(new PropertyChangedEventArgs("Item[]"));
            OnCollectionChanged(new System.Collections.Specialized.NotifyCollectionChangedEventArgs(System.Collections.Specialized.NotifyCollectionChangedAction.Remove, itemsToRemove as System.Collections.IList ?? itemsToRemove.ToList()));
        }

        /// <summary>
        /// Adds the item with no CollectionChanged or Count event at all, so bound views stay
        /// unaware of it until a later notification reaches them.
        /// </summary>
        public void AddItemWithoutNotification(T item)
        {
            DeferNotification = true;

            Add(item);

            DeferNotification = false;
        }

        public void AddRange(IEnumerable<T> collection)
        {
            var itemsToAdd = collection as IList<T> ?? collection.ToList();
            if (itemsToAdd.Count < 1) return;

            DeferNotification = true;

            foreach (var item in itemsToAdd) Add(item);

            DeferNotification = false;

            OnPropertyChanged(new PropertyChangedEventArgs("Count"));
            OnPropertyChanged(new PropertyChangedEventArgs("Item[]"));
            OnCollectionChanged(new System.Collections.Specialized.NotifyCollectionChangedEventArgs(System.Collections.Specialized.NotifyCollectionChangedAction.Add, itemsToAdd as System.Collections.IList ?? itemsToAdd.ToList()));
        }

        /// <summary>
        /// Raises Replace with the same item as old and new, which makes bound views refresh that
        /// item; on an empty collection nothing is raised.
        /// </summary>
        public void SendItemChangeNotification(T item)
        {
            if (Count < 1) return;

            var arg = new System.Collections.Specialized.NotifyCollectionChangedEventArgs(System.Collections.Specialized.NotifyCollectionChangedAction.Replace, new object[] { item }, new object[] { item });
            OnCollectionChanged(arg);
        }

        protected override void OnCollectionChanged(System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            if (!DeferNotification) base.OnCollectionChanged(e);
        }

        protected override void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            if (!DeferNotification) base.OnPropertyChanged(e);
        }

        /// <summary>
        /// Goes through the overridden OnPropertyChanged, so it is also suppressed while
        /// notifications are deferred.
        /// </summary>
        protected void OnPropertyChanged(string property)
        {
            var e = new PropertyChangedEventArgs(property);
            OnPropertyChanged(e);
        }
    }

    /// <summary>
    /// Looks up a string resource by key in the current application. Instead of throwing, it
    /// returns a marker text containing the key when there is no Application, or when the resource
    /// is missing or is not a string.
    /// </summary>
    public static class Localization
    {
        private const string ApplicationUnloadedString = "*** error: current application is not loaded! [key: {0}]***";
        private const string KeyNotFoundString = "*** error: resource string not found! [key: {0}]***";

        public static string GetResourceString(string key)
        {
            var application = Application.Current;

            if (application == null)
                return string.Format(CultureInfo.InvariantCulture, ApplicationUnloadedString, key);

            return (application.TryFindResource(key) as String) ?? string.Format(CultureInfo.InvariantCulture, KeyNotFoundString, key);
        }
    }

    /// <summary>
    /// Combines change notification with INotifyDataErrorInfo. Each change runs validation first
    /// and then raises PropertyChanged, so a property's errors are already up to date when views
    /// react to the change.
    /// </summary>
    public abstract class PropertyNotificationObject : INotifyPropertyChanged, INotifyDataErrorInfo
    {
        public event PropertyChangedEventHandler PropertyChanged;
        protected bool SetProperty<T>(ref T storage, T value, [CallerMemberName]string propertyName = null)
        {
            // Object.Equals also copes with null storage; an equal value returns false and raises
            // nothing.
            if (Object.Equals(storage, value)) return false;

            storage = value;
            OnPropertyChanged(propertyName);

            return true;
        }

        protected void OnPropertyChanged([CallerMemberName]string propertyName = null)
        {
            Validate(propertyName);

            var propertyChangedEvent = PropertyChanged;
            if (propertyChangedEvent != null)
                propertyChangedEvent(this, new PropertyChangedEventArgs(propertyName));
        }

        public event EventHandler<DataErrorsChangedEventArgs> ErrorsChanged;

        public System.Collections.IEnumerable GetErrors(string propertyName)
        {
            List<string> errorsForName;
            // Returns null when no error list was ever stored for the name.
            Errors.TryGetValue(propertyName, out errorsForName);
            return errorsForName;
        }

        /// <summary>
        /// True when any stored list is non-empty. Reading this creates the error dictionary
        /// through the Lazy, which switches validation on.
        /// </summary>
        public bool HasErrors { get { return Errors.Values.FirstOrDefault(l => l.Count > 0) != null; } }

        protected void NotifyErrorsChanged(string propertyName)
        {
            var errorsChanged = ErrorsChanged;
            if (errorsChanged != null)
                errorsChanged(this, new DataErrorsChangedEventArgs(propertyName));
        }

        protected virtual void OnValidate(string propertyName) { }

        private Lazy<Dictionary<string, List<string>>> m_lazyErrors = new Lazy<Dictionary<string, List<string>>>(() => new Dictionary<string, List<string>>());

        protected Dictionary<string, List<string>> Errors { get { return m_lazyErrors.Value; } }

        private void Validate(string propertyName)
        {
            // Until something has touched Errors (for example a binding reading HasErrors or
            // GetErrors), subclasses' OnValidate is skipped entirely.
            if (!m_lazyErrors.IsValueCreated) return;

            OnValidate(propertyName);
        }
    }

    public class MultiSelectionAggregator : PropertyNotificationObject
    {
        private const string RandomizePropertyName = "Randomize";
        private const string IntervalPropertyName = "Interval";

        private MultiSelectionPropertyProxy<double> m_interval;
        private MultiSelectionPropertyProxy<bool> m_randomize;

        public MultiSelectionAggregator()
        {
            // The getter and setter lambdas let the proxies read and write Interval and Randomize
            // on each view model they hold.
            m_interval = new MultiSelectionPropertyProxy<double>(vm => vm.Interval, (vm, v) => { vm.Interval = v; });
            m_randomize = new MultiSelectionPropertyProxy<bool>(vm => vm.Randomize, (vm, v) => { vm.Randomize = v; });

            Coils = new System.Collections.ObjectModel.ObservableCollection<MultiSelectionModbusValueProxy<bool>>();
            Registers = new System.Collections.ObjectModel.ObservableCollection<MultiSelectionModbusValueProxy<ushort>>();
        }

        protected override void OnValidate(string propertyName)
        {
            switch (propertyName)
            {
                // An empty name, as raised by UpdateSelection, means every property changed, so
                // Interval is validated as well.
                case "":
                    ValidatesInterval(IntervalPropertyName);
                    break;
                case IntervalPropertyName:
                    ValidatesInterval(propertyName);
                    break;
                default:
                    break;
            }
        }

        public void UpdateSelection(System.Collections.Generic.IEnumerable<ModbusTCPIPViewModel> addedItems, System.Collections.Generic.IEnumerable<ModbusTCPIPViewModel> removedItems)
        {
            UpdateProperty(m_interval, addedItems, removedItems);
            UpdateProperty(m_randomize, addedItems, removedItems);
            UpdateItems(Coils, (vm, i) => vm.Coils[i], addedItems, removedItems);
            UpdateItems(Registers, (vm, i) => vm.Registers[i], addedItems, removedItems);

            // After all proxies are updated, the empty name refreshes every binding on the
            // aggregator and revalidates Interval.
            OnPropertyChanged("");
        }

        private void UpdateProperty<U>(MultiSelectionPropertyProxy<U> target, System.Collections.Generic.IEnumerable<ModbusTCPIPViewModel> addedItems, System.Collections.Generic.IEnumerable<ModbusTCPIPViewModel> removedItems) where U : struct
        {
            target.Update(addedItems, removedItems);
        }

        private void UpdateItems<U>(System.Collections.Generic.IList<MultiSelectionModbusValueProxy<U>> target, Func<ModbusTCPIPViewModel, int, ModbusValue<U>> func, System.Collections.Generic.IEnumerable<ModbusTCPIPViewModel> addedItems, System.Collections.Generic.IEnumerable<ModbusTCPIPViewModel> removedItems) where U : struct
        {
            // Selection keys are view-model Numbers. These are lazy queries, enumerated again for
            // each slot.
            var addedIndices = addedItems.Select(s => s.Number);
            var removedIndices = removedItems.Select(s => s.Number);

            // Only existing slots are visited, so nothing is tracked while Coils is empty, before
            // Initialize or after Clear.
            for (var i = 0; i < target.Count; ++i)
            {
                // For slot 3, each added view model gives vm.Coils[3] or vm.Registers[3], keyed by
                // its Number. The query captures i, but Update enumerates it within this
                // iteration, before i changes.
                var added = addedItems.Select(s => func(s, i));
                target[i].Update(addedIndices, added, removedIndices);
            }
        }

        private void ValidatesInterval(string propertyName)
        {
            List<string> errorsForName;
            // Reuses and clears an existing list or starts a new one, so old messages never pile
            // up.
            if (!Errors.TryGetValue(propertyName, out errorsForName))
                errorsForName = new List<string>();
            else
                errorsForName.Clear();

            var interval = Interval;
            // A null Interval, when the selection is empty or its intervals differ, gives no
            // error. With the minimum of 100, an Interval of 50 adds a message formatted with 100,
            // while 100 passes.
            if (interval < ModbusTCPIPViewModel.MinimumInterval && interval.HasValue)
            {
                errorsForName.Add(string.Format(Localization.GetResourceString("intervalLowerLimitErrorMsg"), ModbusTCPIPViewModel.MinimumInterval));
            }

            Errors[propertyName] = errorsForName;

            // Raised also when no error is left, so the view takes down an earlier one.
            NotifyErrorsChanged(propertyName);
        }

        /// <summary>
        /// Equal values, including two nulls, return early. Otherwise the value goes through the
        /// proxy, and raising Interval also revalidates it.
        /// </summary>
        public double? Interval { get { return m_interval.Value; } set { if (m_interval.Value == value) return; m_interval.Value = value; OnPropertyChanged(IntervalPropertyName); } }
        public bool? Randomize { get { return m_randomize.Value; } set { if (m_randomize.Value == value) return; m_randomize.Value = value; OnPropertyChanged(RandomizePropertyName); } }
        public System.Collections.ObjectModel.ObservableCollection<MultiSelectionModbusValueProxy<bool>> Coils { get; private set; }
        public System.Collections.ObjectModel.ObservableCollection<MultiSelectionModbusValueProxy<ushort>> Registers { get; private set; }

        public void Clear()
        {
            Coils.Clear();
            Registers.Clear();
        }

        /// <summary>
        /// Creates one empty proxy per index using the current static counts. Calling it again
        /// without Clear appends a second set of slots.
        /// </summary>
        public void Initialize()
        {
            for (var i = 0; i < ModbusTCPIPViewModel.CoilNumber; ++i) Coils.Add(new MultiSelectionModbusValueProxy<bool>());
            for (var i = 0; i < ModbusTCPIPViewModel.RegisterNumber; ++i) Registers.Add(new MultiSelectionModbusValueProxy<ushort>());
        }
    }

    /// <summary>
    /// Forwards every held value's PropertyChanged as its own, so the view refreshes when any
    /// underlying coil or register changes.
    /// </summary>
    public class MultiSelectionModbusValueProxy<U> : PropertyNotificationObject where U : struct
    {
        private const string ValuePropertyName = "Value";

        private Dictionary<int, ModbusValue<U>> m_elementsMap = new Dictionary<int, ModbusValue<U>>();

        public MultiSelectionModbusValueProxy() { }

        private void item_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            OnPropertyChanged(e.PropertyName);
        }

        public void Update(System.Collections.Generic.IEnumerable<int> addedKeys, System.Collections.Generic.IEnumerable<ModbusValue<U>> added, System.Collections.Generic.IEnumerable<int> removedKeys)
        {
            AddRange(addedKeys, added);
            RemoveRange(removedKeys);
            OnPropertyChanged("");
        }

        /// <summary>
        /// Taken from whichever entry the dictionary enumerates first; null when nothing is held.
        /// </summary>
        public int? Id { get { return m_elementsMap.Count > 0 ? m_elementsMap.Values.First().Id : default(int?); } }

        /// <summary>
        /// Null when empty or when the values differ. For example, held values 5, 5, 5 give 5,
        /// while 5, 7 give null.
        /// </summary>
        public U? Value
        {
            get
            {
                if (m_elementsMap.Count < 1) return default(U?);
                if (m_elementsMap.Count == 1) return m_elementsMap.Values.First().Value;

                var firstValue = m_elementsMap.Values.First().Value;
                return m_elementsMap.Values.Skip(1).Any(e => !e.Value.Equals(firstValue)) ? default(U?) : firstValue;
            }
            set
            {
                // Setting the value with nothing held does nothing; otherwise every held value
                // gets the same value.
                if (m_elementsMap.Count < 1) return;

                foreach (var item in m_elementsMap.Values)
                    item.Value = value.Value;

                OnPropertyChanged(ValuePropertyName);
            }
        }

        private void AddRange(System.Collections.Generic.IEnumerable<int> keys, System.Collections.Generic.IEnumerable<ModbusValue<U>> items)
        {
            using (var key = keys.GetEnumerator())
            using (var item = items.GetEnumerator())
            {
                // Pairs keys with values in order and stops at the shorter sequence.
                // Dictionary.Add throws on a Number already present, so a view model has to be
                // removed before it is added again.
                while (key.MoveNext() && item.MoveNext())
                {
                    m_elementsMap.Add(key.Current, item.Current);
                    item.Current.PropertyChanged += item_PropertyChanged;
                }
            }
        }

        private void RemoveRange(System.Collections.Generic.IEnumerable<int> keys)
        {
            // Unknown keys are ignored. Detaching the handler stops a removed value from raising
            // events on this proxy.
            foreach (var key in keys)
            {
                ModbusValue<U> item = null;
                if (m_elementsMap.TryGetValue(key, out item))
                {
                    m_elementsMap.Remove(key);
                    item.PropertyChanged -= item_PropertyChanged;
                }
            }
        }
    }
}
