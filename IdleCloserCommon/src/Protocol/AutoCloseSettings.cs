/*
 * Settings for closing processes after an idle timeout, plus a per-client variant that either
 * overrides the global settings or states that it does not. ClientAutoCloseSettings derives from
 * AutoCloseSettings, so a type test or processor rule for the base type also matches per-client
 * messages.
 */
#region

using System;

#endregion

namespace IdleCloser.Common.Protocol
{
    [Serializable]
    public class AutoCloseSettings : Message
    {
        /// <summary>
        /// Closing is off by default, with a thirty-minute timeout already set for when it is
        /// turned on.
        /// </summary>
        public static readonly AutoCloseSettings Default =
                new AutoCloseSettings(false, TimeSpan.FromMinutes(30));

        public AutoCloseSettings(bool closeAutomatically, TimeSpan idleTimeout)
        {
            CloseAutomatically = closeAutomatically;
            IdleTimeout = idleTimeout;
        }

        public bool CloseAutomatically { get; private set; }
        public TimeSpan IdleTimeout { get; private set; }

        public override string ToString()
        {
            if (CloseAutomatically)
            {
                return string.Format("Close processes that idle for {0}", IdleTimeout);
            }

            return "Do not close processes";
        }
    }

    [Serializable]
    public class ClientAutoCloseSettings : AutoCloseSettings
    {
        /// <summary>
        /// The constructor is private, so values come only from OverrideFor or DontOverrideFor,
        /// which keeps Override consistent with the other fields.
        /// </summary>
        private ClientAutoCloseSettings(
                ClientInfo client,
                bool override_,
                bool closeAutomatically,
                TimeSpan idleTimeout)
                : base(closeAutomatically, idleTimeout)
        {
            Client = client;
            Override = override_;
        }

        public ClientInfo Client { get; private set; }
        public bool Override { get; private set; }

        public static ClientAutoCloseSettings OverrideFor(ClientInfo client, AutoCloseSettings settings)
        {
            return OverrideFor(client, settings.CloseAutomatically, settings.IdleTimeout);
        }

        public static ClientAutoCloseSettings OverrideFor(ClientInfo client, bool closeAutomatically,
                TimeSpan idleTimeout)
        {
            return new ClientAutoCloseSettings(client, true, closeAutomatically, idleTimeout);
        }

        public static ClientAutoCloseSettings DontOverrideFor(ClientInfo client)
        {
            // Without an override, the flag and the timeout carry no meaning, so they are set to
            // zero.
            return new ClientAutoCloseSettings(client, false, false, TimeSpan.Zero);
        }

        public override string ToString()
        {
            if (!Override)
            {
                return "Do not override global settings";
            }
            
            // An override reuses the base text; for example, CloseAutomatically true with 15
            // minutes reads "Close processes that idle for 00:15:00".
            return base.ToString();
        }
    }
}
