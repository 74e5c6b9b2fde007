/*
 * Backs a VersaWorks settings window with a list of entries, each with a name, an address and
 * state text, plus a list of selectable states. The constructor fills both lists with two sample
 * entries and three states. Picking an entry copies its name, address and state index into
 * separate bindable properties. The index matches the position of the corresponding item in
 * StateList. State text is turned into a display brush, and the close command only invokes the
 * CloseWindow callback.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows.Media;

namespace BrivaVo.ConnectHub.WPF.ViewModels
{
	internal class VmVersaworksSettingWindow : ViewModel
	{
		#region System command action

		public Action CloseWindow { get; set; } = null;
		private DelegateCommand<object>? _systemCommand;
		#endregion

		#region VersaWorksリストビュー

		/// <summary>
		/// Sample list row. StateColor and StateIndex are computed from State on every read, so
		/// changing State changes both.
		/// </summary>
		public sealed class DummyVersaWorks
		{
			public DummyVersaWorks(string name, string address, string state)
			{
				Name = name;
				Address = address;
				State = state;
			}
			public string Name { get; set; }
			public string Address { get; set; }
			public string State { get; set; }
			public Brush StateColor
			{
				get
				{
					// Uses an exact string comparison. The first state string gives lime green,
					// the second gives orange, and anything else, including empty, gives black. A
					// new brush is created on every read.
					if (State == "有効")
						return new SolidColorBrush(Colors.LimeGreen);
					else if (State == "無効")
						return new SolidColorBrush(Colors.Orange);
					else
						return new SolidColorBrush(Colors.Black);
				}
			}
			public int StateIndex 
			{
				get
				{
					// The values 0, 1 and 2 are the positions of the empty, first and second
					// states in StateList as InitDummyItems fills it. For example, the second
					// sample entry carries the second state string and maps to 2, which is the
					// third StateList item.
					if (State == "有効")
					{
						return 1;
					}
					else if (State == "無効")
					{
						return 2;
					}
					return 0;
				}
			}
		}
		private ObservableCollection<DummyVersaWorks> _versaWorksList = new ObservableCollection<DummyVersaWorks>();
		public ObservableCollection<DummyVersaWorks> VersaWorksList
		{
			get => _versaWorksList;
			set
			{
				_versaWorksList = value;
				RaisePropertyChanged(nameof(VersaWorksList));
			}
		}

		private DummyVersaWorks _selectedVersaWorks;
		public DummyVersaWorks SelectedVersaWorks
		{
			get => _selectedVersaWorks;
			// Clearing the selection with null sets the name, address and index to null rather
			// than their empty or zero defaults. These copies are made before SelectedVersaWorks
			// itself is announced.
			set
			{
				_selectedVersaWorks = value;
				SelectedVersaWorksName = value?.Name;
				SelectedVersaWorksAddress = value?.Address;
				SelectedStateIndex = value?.StateIndex;
				RaisePropertyChanged(nameof(SelectedVersaWorks));
			}
		}

		private string _selectedVersaWorksName = string.Empty;
		public string SelectedVersaWorksName
		{
			get => _selectedVersaWorksName;
			set
			{
				_selectedVersaWorksName = value;
				RaisePropertyChanged(nameof(SelectedVersaWorksName));
			}
		}
		private string _selectedVersaWorksAddress = string.Empty;
		public string SelectedVersaWorksAddress
		{
			get => _selectedVersaWorksAddress;
			set
			{
				_selectedVersaWorksAddress = value;
				RaisePropertyChanged(nameof(SelectedVersaWorksAddress));
			}
		}
		/// <summary>
		/// Nullable so that a cleared selection can be represented. It starts at 0, the empty
		/// state.
		/// </summary>
		private int? _selectedStateIndex = 0;
		public int? SelectedStateIndex
		{
			get => _selectedStateIndex;
			set
			{
				_selectedStateIndex = value;
				RaisePropertyChanged(nameof(SelectedStateIndex));
			}
		}

		/// <summary>
		/// Item of the state picker. It uses the same colour rule as DummyVersaWorks.
		/// </summary>
		public sealed class DummyStateItem
		{
			public DummyStateItem(string state)
			{
				State = state;
			}
			public string State { get; set; }
			public Brush StateColor
			{
				get
				{
					if (State == "有効")
						return new SolidColorBrush(Colors.LimeGreen);
					else if (State == "無効")
						return new SolidColorBrush(Colors.Orange);
					else
						return new SolidColorBrush(Colors.Black);
				}
			}
		}
		private ObservableCollection<DummyStateItem> _stateList = new ObservableCollection<DummyStateItem>();
		public ObservableCollection<DummyStateItem> StateList
		{
			get => _stateList;
			set
			{
				_stateList = value;
				RaisePropertyChanged(nameof(StateList));
			}
		}
		#endregion

		public VmVersaworksSettingWindow()
		{
			InitDummyItems();
		}

		#region Execute commands action
		public DelegateCommand<object>? SystemCommand
		{
			get
			{
				if (_systemCommand == null)
				{
					_systemCommand = new DelegateCommand<object>(SystemCommandExecute);
				}
				return _systemCommand;
			}
		}

		private void SystemCommandExecute(object? x)
		{
			// Only "close" is handled. Other parameters do nothing.
			if (x is not null and string s)
			{
				if (s.Equals("close"))
				{
					this.CloseWindow?.Invoke();
					return;
				}
			}

			return;
		}
		#endregion

		private void InitDummyItems()
		{
			VersaWorksList.Add(new DummyVersaWorks("AA:BB:CC:DD", "localhost", "有効"));
			VersaWorksList.Add(new DummyVersaWorks("XX:XX:XX:XX", "111.111.111.111", "無効"));
			
			// Order matters: the empty state comes first, then the two state strings. This matches
			// StateIndex values 0, 1 and 2, so reordering these lines breaks the selection
			// mapping.
			StateList.Add(new DummyStateItem(""));
			StateList.Add(new DummyStateItem("有効"));
			StateList.Add(new DummyStateItem("無効"));
		}
	}
}
