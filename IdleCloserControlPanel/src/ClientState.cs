/*
 * Holds display state for connected sessions: ClientState keeps a session's address, machine and
 * user plus its OnlineTime, and ProcessState adds a process id and that process's changing values.
 * Every setter goes through Update with the property's name, given either as a string or as an
 * expression. TheSameAs compares only the fixed identity fields, and Update(from) copies only the
 * changing ones, so an existing entry can be matched to a fresh one and then refreshed in place.
 */
using System;
using System.Linq;
using System.Net;
using IdleCloser.Common;
using IdleCloser.Common.Protocol;
using IdleCloser.Client;

namespace IdleCloser.ControlPanel
{
    /// <summary>
    /// Snapshot of one connected user session. Identity is user, machine and address; only
    /// OnlineTime changes over time.
    /// </summary>
    class ClientState : StateBase, ITheSameAs<ClientState>
    {
        #region Construction
        
        /// <summary>
        /// The match is case-sensitive and culture-sensitive. For example, machine "PC1" and user
        /// "PC1\bob" give ".\bob", while user "OTHER\bob" stays as it is. A null userName throws at
        /// StartsWith.
        /// </summary>
        public ClientState(IPAddress ipAddress, string machineName, string userName)
        {
            IPAddress = ipAddress;
            MachineName = machineName;
            UserName = userName;

            // Only the leading machine name is replaced.
            UserShortName = userName.StartsWith(machineName) ? "." + userName.Substring(machineName.Length) : userName;
        }

        public ClientState(AdminClientInfo c) : this(c.IPAddress, c.MachineName, c.UserName) { }

        #endregion

        #region Properties

        public IPAddress IPAddress { get; private set; }

        public string UserName { get; private set; }

        public string UserShortName { get; private set; }

        public string MachineName { get; private set; }

        public TimeSpan OnlineTime
        {
            get { return _onlineTime; } 
            // Uses the string-name form of Update; ProcessState's setters use the expression form
            // instead.
            set { Update(ref _onlineTime, value, "OnlineTime"); }
        }

        #endregion

        public void Update(ClientState from)
        {
            // Identity fields are not copied, so callers should check TheSameAs first, or the
            // target keeps its own user, machine and address.
            OnlineTime = from.OnlineTime;
        }

        /// <summary>
        /// Compares identity only; mutable fields such as OnlineTime are left out.
        /// </summary>
        public bool TheSameAs(ClientState other)
        {
            // The static Equals lets either address be null without throwing.
            return
                UserName == other.UserName &&
                MachineName == other.MachineName &&
                Equals(IPAddress, other.IPAddress);
        }

        private TimeSpan _onlineTime;
    }

    /// <summary>
    /// A process's identity is its session identity plus ProcessId.
    /// </summary>
    class ProcessState : ClientState, ITheSameAs<ProcessState>
    {
        #region Construction

        public ProcessState(IPAddress ipAddress, string machineName, string userName, int processId)
            : base(ipAddress, machineName, userName)
        {
            ProcessId = processId;
        }

        public ProcessState(AdminClientInfo c, int processId) : this(c.IPAddress, c.MachineName, c.UserName, processId) { }

        #endregion

        #region Properties

        public int ProcessId { get; private set; }

        /// <summary>
        /// A new ClientInfo is created on each call, so comparing with == depends on ClientInfo's
        /// equality rather than on reference.
        /// </summary>
        public ClientInfo Client { get { return new ClientInfo(UserName, MachineName); } }

        public string CpuUsage
        {
            get { return _cpuUsage; }
            // The lambda is never run; StateBase reads the member name "CpuUsage" from the
            // expression.
            set { Update(ref _cpuUsage, value, () => CpuUsage); }
        }

        public string SingleCoreUsage
        {
            get { return _singleCoreUsage; }
            set { Update(ref _singleCoreUsage, value, () => SingleCoreUsage); }
        }

        public string ProcessName
        {
            get { return _processName; }
            set { Update(ref _processName, value, () => ProcessName); }
        }

        public string MainWindowTitle
        {
            get { return _mainWindowTitle; }
            set { Update(ref _mainWindowTitle, value, () => MainWindowTitle); }
        }

        public TimeSpan IdleTime
        {
            get { return _idleTime; }
            set { Update(ref _idleTime, value, () => IdleTime); }
        }

        public bool AwaitingKill
        {
            get { return _awaitingKill; }
            set { Update(ref _awaitingKill, value, () => AwaitingKill); }
        }

        #endregion

        public bool TheSameAs(ProcessState other)
        {
            // When the argument's static type is ClientState, the base overload is chosen instead
            // and ProcessId is not compared.
            return
                base.TheSameAs(other) &&
                ProcessId == other.ProcessId;
        }

        /// <summary>
        /// Copies only the fields that change over time; AwaitingKill stays as it was.
        /// </summary>
        public void Update(ProcessState from)
        {
            ProcessName = from.ProcessName;
            MainWindowTitle = from.MainWindowTitle;
            IdleTime = from.IdleTime;
            CpuUsage = from.CpuUsage;
            SingleCoreUsage = from.SingleCoreUsage;
        }

        public void NotifyAwaitingKill()
        {
            AwaitingKill = false;
            AwaitingKill = true;
        }

        private bool _awaitingKill = false;

        private string _processName = "";
        private string _mainWindowTitle = "";
        private TimeSpan _idleTime = TimeSpan.Zero;
        /// <summary>
        /// Unlike the other strings, the two usage fields start as null rather than "" until a dump
        /// sets them.
        /// </summary>
        private string _cpuUsage;
        private string _singleCoreUsage;
    }
}
