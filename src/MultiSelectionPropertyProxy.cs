/*
 * Exposes one value shared by the selected ModbusTCPIPViewModel items, reading and writing it
 * through the supplied getter and setter delegates. Update applies selection deltas to a map keyed
 * by Number, then raises a change notification for Value. Value reads as null when nothing is
 * selected or the items disagree. Writing a value applies it to every selected item.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Melvonor.Modbus.Simulator
{
	public class MultiSelectionPropertyProxy<U> : PropertyNotificationObject
		where U:struct
	{
		private readonly Func<ModbusTCPIPViewModel, U> m_getter;
		private readonly Action<ModbusTCPIPViewModel, U> m_setter;

		/// <summary>
		/// Dictionary.Add throws on a Number already present. Removing an absent Number is ignored.
		/// Because Update adds before it removes, a Number in both lists ends up removed.
		/// </summary>
		private readonly Dictionary<int, ModbusTCPIPViewModel> m_elementsMap = new Dictionary<int, ModbusTCPIPViewModel>();
		private const string ValuePropertyName = nameof(Value);

		public MultiSelectionPropertyProxy(Func<ModbusTCPIPViewModel, U> getter, Action<ModbusTCPIPViewModel, U> setter)
		{
			m_getter = getter;
			m_setter = setter;
		}

		public void Update(IEnumerable<ModbusTCPIPViewModel> addedItems, IEnumerable<ModbusTCPIPViewModel> removedItems)
		{
			AddRange(addedItems);
			RemoveRange(removedItems);
			OnPropertyChanged(ValuePropertyName);
		}

		public U? Value
		{
			get
			{
				if (m_elementsMap.Count < 1)
				{
					return null;
				}
				if (m_elementsMap.Count == 1)
				{
					return m_getter.Invoke(m_elementsMap.Values.First());
				}
				// Selected values 5, 5 and 5 give 5, while 5 and 7 give null.
				U firstValue = m_getter.Invoke(m_elementsMap.Values.First());
				if (m_elementsMap.Values.Skip(1).Any(e=> !m_getter(e).Equals(firstValue)))
				{
					return null;
				}
				return firstValue;
			}
			set
			{
				// A null from a cleared editor is ignored, so the selected items keep their values.
				if (m_elementsMap.Count < 1 || !value.HasValue)
				{
					return;
				}
				foreach(var entry in m_elementsMap.Values)
				{
					m_setter.Invoke(entry, value.Value);
				}
				OnPropertyChanged(ValuePropertyName);
			}
		}

		private void AddRange(IEnumerable<ModbusTCPIPViewModel> items)
		{
			foreach(var item in items)
			{
				m_elementsMap.Add(item.Number, item);
			}
		}

		private void RemoveRange(IEnumerable<ModbusTCPIPViewModel> items)
		{
			foreach (var item in items)
			{
				m_elementsMap.Remove(item.Number);
			}
		}
	}
}
