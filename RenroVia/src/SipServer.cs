using System.Collections.Generic;

namespace RenroVia
{
    public enum SipServerStates { Up, Down }

    /// <summary>
    /// A SIP server (PBX) that lights the message waiting lamps
    /// </summary>
    public class SipServer
    {
        public string HostName { get; set; }
        public int PortNumber { get; set; } = 5060;
        public int Priority { get; set; } = 1;                          //1 is the highest
        public SipServerStates State { get; set; }
        public bool MWIOutcallEnabled { get; set; }                     //light lamps by an out-call instead of a NOTIFY
        public string MWIOutcallOn { get; set; }                        //number to call for lamp on
        public string MWIOutcallOff { get; set; }                       //number to call for lamp off
    }

    public class SipServers : List<SipServer>
    {
        /// <summary>
        /// The server with the lowest priority number, null if there is none
        /// </summary>
        public SipServer GetHighestPriorityServer()
        {
            SipServer highest = null;
            foreach (SipServer s in this)
            {
                if (highest == null || s.Priority < highest.Priority) highest = s;
            }
            return highest;
        }

        /// <summary>
        /// The server next in priority order after lastPriority, wrapping round to the highest
        /// </summary>
        public SipServer GetNextSipServer(int lastPriority)
        {
            SipServer next = null;
            foreach (SipServer s in this)
            {
                if (s.Priority > lastPriority && (next == null || s.Priority < next.Priority)) next = s;
            }
            return next ?? GetHighestPriorityServer();
        }
    }

    /// <summary>
    /// A PBX named for one extension: that extension's lamp goes through this PBX's own server
    /// </summary>
    public class SpecifiedPBX
    {
        public string Extension { get; set; }
        public string HostName { get; set; }
        public int PortNumber { get; set; } = 5060;

        public SipServer PbxToSipServer()
        {
            SipServer svr = new SipServer();
            svr.HostName = HostName;
            svr.PortNumber = PortNumber;
            return svr;
        }
    }

    public class SpecifiedPBXs : List<SpecifiedPBX>
    {
        public bool GetSpecifiedPBX(string extension, out SpecifiedPBX pbx)
        {
            pbx = Find(p => p.Extension == extension);
            return pbx != null;
        }
    }
}
