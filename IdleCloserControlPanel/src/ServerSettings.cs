/*
 * Holds server settings as two composite values, a process search criteria and a CPU close
 * settings object, plus a list of client settings, and exposes each composite's parts as
 * separately bindable properties. Writing a part never edits a mirror field directly: it builds a
 * new composite from the changed part and the other current parts, then assigns it. The
 * composite's setter then copies every part back into the mirror fields and raises a change for
 * each. A null composite resets the parts to defaults: title search with an empty string, or the
 * values of CpuCloseSettings.Default.
 */
using System;
using System.Collections.ObjectModel;
using IdleCloser.Common.Protocol;

namespace IdleCloser.ControlPanel {
	/// <summary>
	/// Search and CPU parts mirror their composite objects the same way SettingsBase does; writing
	/// a part while its composite is null throws InvalidOperationException.
	/// </summary>
	class ServerSettings : SettingsBase {
		/// <summary>
		/// Mirror fields written only by the composite setters, so they always match the last
		/// composite assigned.
		/// </summary>
		bool _searchByWindowTitlePart;
		bool _searchByExecutablePathPart;
		string _searchString = "";
		ProcessSearchCriteria _searchCriteria;

		bool _delayCloseOfCpuActiveProcesses;
		int _cpuUsageThreshold;
		bool _cpuThresholdSingleCore;
		CpuCloseSettings _cpuCloseSettings;

		/// <summary>
		/// The reference never changes, so client settings are edited in place in this collection.
		/// </summary>
		readonly ObservableCollection<ClientSettings> _clientSettings = new ObservableCollection<ClientSettings>();

		public bool SearchByWindowTitlePart {
			get { return _searchByWindowTitlePart; }
			set {
				EnsureSearchCriteriaAvailable();
				// True picks title search, false path search, with the current string.
				SearchCriteria = value
					? ProcessSearchCriteria.SearchByTitlePart(SearchString)
					: ProcessSearchCriteria.SearchByPathPart(SearchString);
			}
		}

		public bool SearchByExecutablePathPart {
			get { return _searchByExecutablePathPart; }
			set {
				EnsureSearchCriteriaAvailable();
				// True picks path search, false title search.
				SearchCriteria = value
					? ProcessSearchCriteria.SearchByPathPart(SearchString)
					: ProcessSearchCriteria.SearchByTitlePart(SearchString);
			}
		}

		public string SearchString {
			get { return _searchString; }
			set {
				EnsureSearchCriteriaAvailable();
				// Keeps the current search mode and replaces only the string.
				SearchCriteria = SearchByWindowTitlePart
					? ProcessSearchCriteria.SearchByTitlePart(value)
					: ProcessSearchCriteria.SearchByPathPart(value);
			}
		}
		
		public ProcessSearchCriteria SearchCriteria {
			get { return _searchCriteria; }
			set {
				Update(ref _searchCriteria, value, "SearchCriteria");
				// A null criteria resets the parts, so SearchString reads "" rather than text left
				// over from an earlier criteria.
				if (value != null) {
					Update(ref _searchByWindowTitlePart, value.IsSearchByWindowTitlePart, "SearchByWindowTitlePart");
					Update(ref _searchByExecutablePathPart, value.IsSearchByExecutablePathPart, "SearchByExecutablePathPart");
					Update(ref _searchString, value.SearchString, "SearchString");
				}
				else {
					Update(ref _searchByWindowTitlePart, true, "SearchByWindowTitlePart");
					Update(ref _searchByExecutablePathPart, false, "SearchByExecutablePathPart");
					Update(ref _searchString, "", "SearchString");
				}
			}
		}

		public bool SearchCriteriaAvailable {
			get { return _searchCriteria != null; }
		}

		public bool DelayCloseOfCpuActiveProcesses {
			get { return _delayCloseOfCpuActiveProcesses; }
			set {
				EnsureCpuCloseSettingsAvailable();
				// The other two parts come from the mirrors. For example, setting true with
				// threshold 50 in single-core mode builds (true, 50, RelativeSingleCore).
				CpuCloseSettings = new CpuCloseSettings(value, _cpuUsageThreshold, CpuThresholdMode);
			}
		}

		public int CpuUsageThreshold {
			get { return _cpuUsageThreshold; }
			set {
				EnsureCpuCloseSettingsAvailable();
				// No range check is done here, so any threshold value is passed to the new
				// CpuCloseSettings as given.
				CpuCloseSettings = new CpuCloseSettings(_delayCloseOfCpuActiveProcesses, value, CpuThresholdMode);
			}
		}

		public bool CpuThresholdSingleCore {
			get { return _cpuThresholdSingleCore; }
			set {
				EnsureCpuCloseSettingsAvailable();
				// Only the thresholds here are kept; the bool maps to the mode enum, e.g. true
				// gives RelativeSingleCore.
				CpuCloseSettings = new CpuCloseSettings(_delayCloseOfCpuActiveProcesses, _cpuUsageThreshold,
				                                        value ? CpuThresholdMode.RelativeSingleCore : CpuThresholdMode.RelativeEntireCpu);
			}
		}

		/// <summary>
		/// Derived from the mirrored flag, so it always matches the last CpuCloseSettings applied.
		/// </summary>
		public CpuThresholdMode CpuThresholdMode {
			get { return _cpuThresholdSingleCore ? CpuThresholdMode.RelativeSingleCore : CpuThresholdMode.RelativeEntireCpu; }
		}

		public CpuCloseSettings CpuCloseSettings {
			get { return _cpuCloseSettings; }
			set {
				Update(ref _cpuCloseSettings, value, "CpuCloseSettings");
				// Null is still stored, so CpuCloseSettingsAvailable turns false, but the parts
				// show the default values instead of stale ones.
				UpdateCpuCloseSettingsPartsTo(value ?? CpuCloseSettings.Default);
			}
		}

		public bool CpuCloseSettingsAvailable {
			get { return _cpuCloseSettings != null; }
		}

		public ObservableCollection<ClientSettings> ClientSettings {
			get { return _clientSettings; }
		}
		
		/// <summary>
		/// Called by every search part setter before it builds a new criteria from the current
		/// parts.
		/// </summary>
		void EnsureSearchCriteriaAvailable() {
			if (!SearchCriteriaAvailable)
				throw new InvalidOperationException();
		}

		void EnsureCpuCloseSettingsAvailable() {
			if (!CpuCloseSettingsAvailable)
				throw new InvalidOperationException();
		}

		/// <summary>
		/// Each part goes through Update, so a change notification is raised only for the parts
		/// whose value differs.
		/// </summary>
		void UpdateCpuCloseSettingsPartsTo(CpuCloseSettings settings) {
			Update(ref _delayCloseOfCpuActiveProcesses, settings.DelayCloseOfCpuActiveProcesses, "DelayCloseOfCpuActiveProcesses");
			Update(ref _cpuUsageThreshold, settings.CpuUsageThreshold, "CpuUsageThreshold");
			Update(ref _cpuThresholdSingleCore, settings.CpuThresholdMode == CpuThresholdMode.RelativeSingleCore, "CpuThresholdSingleCore");
		}
	}
}
