/*
 * Carries an immutable reason text and a flag for whether the application should exit after a
 * connection is aborted.
 */
using System;

namespace velnoTro
{
    public class ConnectionAbortEventArgs : EventArgs
    {
        private string reason = string.Empty;
        private bool exitApplication = false;

        public ConnectionAbortEventArgs(string reason, bool exitApplication)
        {
            this.reason = reason;
            this.exitApplication = exitApplication;
        }

        public string Reason { get { return reason; } }
        public bool ExitApplication { get { return exitApplication; } }
    }
}
