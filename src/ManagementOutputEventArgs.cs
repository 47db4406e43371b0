/*
 * Event data for a line of management output, holding the raw response, the flag, the message and
 * a local log time.
 */
using System;

namespace velnoTro
{
    public class ManagementOutputEventArgs : EventArgs
    {
        private string response = string.Empty;
        private DateTime logtime;
        private string message = string.Empty;
        private string flag = string.Empty;
        public ManagementOutputEventArgs(string response, int unixtime, string flag, string message)
        {
            this.response = response;
            this.flag = flag;
            this.message = message;
            DateTime unixEpoch = new DateTime(1970, 1, 1, 0, 0, 0, 0);
            DateTime tempTime = DateTime.Now;
            // A time of zero or less, such as the -1 used for lines that are not LOG lines, falls
            // back to the current time. The epoch-based value is not used in that case.
            if (unixtime > 0)
            {
                tempTime = unixEpoch.AddSeconds(unixtime).ToLocalTime();
            }
            this.logtime = tempTime;
        }
        public string Response { get { return response; } }
        public DateTime LogTime { get { return logtime; } }
        public string Message { get { return message; } }
        public string Flag { get { return flag; } }
    }
}
