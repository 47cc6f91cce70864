/*
 * Turns an ActivationInfo from the server into display-ready properties that raise change
 * notifications. Assigning ActivationInfo is the single entry point: it stores the object, then
 * recomputes the status text, details, icon path, expiration text, key count and the broken and
 * usage flags. Each value goes through Update so that bindings refresh. The Calculate methods map
 * the info's status and failure values to strings.
 */
using System;
using IdleCloser.Common;
using IdleCloser.Common.Protocol;

namespace IdleCloser.ControlPanel
{
	class ActivationState : StateBase
	{
		string _status, _details,
		       _iconPath, _keysActivated, _expirationDate;

		ActivationInfo _info;

		bool _broken, _isUsageAllowed;

		public string Status { get { return _status; } private set { Update(ref _status, value, "Status"); } }
		public string Details { get { return _details; } private set { Update(ref _details, value, "Details"); } }
		public string IconPath { get { return _iconPath; } private set { Update(ref _iconPath, value, "IconPath"); } }
		public string KeysActivated { get { return _keysActivated; } private set { Update(ref _keysActivated, value, "KeysActivated");  } }
		public bool IsBroken { get { return _broken; } private set { Update(ref _broken, value, "IsBroken");  } }
		public bool IsUsageAllowed { get { return _isUsageAllowed; } private set { Update(ref _isUsageAllowed, value, "IsUsageAllowed");  } }
		public string ExpirationDate { get { return _expirationDate; } set { Update(ref _expirationDate, value, "ExpirationDate");  } }

		public ActivationInfo ActivationInfo { get { return _info; }
			set {
				// Every derived property is rewritten on each assignment, so they all reflect the
				// latest info. ExpirationDate also has a public setter, but the next assignment
				// here overwrites it.
				Update(ref _info, value, "ActivationInfo");
				Status = CalculateStatus(value);
				Details = CalculateDetails(value);
				IconPath = CalculateIconPath(value);
				ExpirationDate = CalculateExpirationDate(value);
				KeysActivated = CalculateKeysActivated(value);
				IsBroken = value.IsBroken;
				IsUsageAllowed = value.IsUsageAllowed;
			}
		}

		string CalculateStatus(ActivationInfo info)
		{
			switch (info.Status)
			{
				case ActivationStatus.Trial:
					return "Trial period";
				case ActivationStatus.Activated:
					return "Activated";
				case ActivationStatus.Expired:
					return "License expired";
				case ActivationStatus.Broken:
					// A broken status is worded by failure kind; both known kinds give the same
					// text, and any other failure gives an empty status.
					switch (info.Failure)
					{
						case ActivationFailure.InconsitentSystemTime:
							return "Activation is broken";
						case ActivationFailure.InformationCorrupted:
							return "Activation is broken";
						default:
							return "";
					}
				default:
					return "";
			}
		}

		string CalculateDetails(ActivationInfo info)
		{
			// Details depend on the failure rather than the status; with no failure, only an
			// expired license gets an explanation.
			switch (info.Failure)
			{
				case ActivationFailure.NoFailure:
					if (info.Status == ActivationStatus.Expired)
						return "License period is over. Server will not close applications until you enter an activation key.";
					return "";
				case ActivationFailure.InconsitentSystemTime:
					return "Server is stopped because system time behaves inconsistently on the server. "
						+ "If you don't know what might cause this, contact the support.";
				case ActivationFailure.InformationCorrupted:
					return "Activation information is corrupted. If you don't know what might cause this, contact the support.";
				default:
					return "";
			}
		}

		string CalculateIconPath(ActivationInfo info)
		{
			switch (info.Status)
			{
				case ActivationStatus.Trial:
					return "/Resources/Trial.png";
				case ActivationStatus.Activated:
					return "/Resources/Activated.png";
				case ActivationStatus.Broken:
					return "/Resources/Broken.png";
				case ActivationStatus.Expired:
					return "/Resources/Expired.png";
				default:
					return "";
			}
		}

		string CalculateExpirationDate(ActivationInfo info)
		{
			if (info.IsBroken)
				return "-";
			DateTime expirationDate = info.ExpirationDate;
			string expirationDateString = expirationDate.ToShortDateString();
			// Rounding up counts a partial day as a whole one, so expiry 2.3 days away gives 3 and
			// 0.1 days gives 1.
			int daysLeft = (int) Math.Ceiling((expirationDate - DateTime.UtcNow).TotalDays);
			// The days-left suffix is added only within 31 days of expiry and only while the info
			// is not expired; otherwise only the short date is shown.
			if (daysLeft <= 31 && !info.IsExpired)
				return String.Format("{0} ({1} days left)", expirationDateString, daysLeft);
			else
				return expirationDateString;
		}

		string CalculateKeysActivated(ActivationInfo info)
		{
			// A broken activation shows a dash rather than a key count.
			if (info.IsBroken)
				return "-";
			return info.KeyCount.ToString();
		}
	}
}
