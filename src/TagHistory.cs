using System;

namespace Peldevik.RfidProgrammer
{
    /// <summary>
    /// What the main window remembers of one EPC across inventories, until the history is cleared.
    /// </summary>
    internal sealed class TagHistory
    {
        public string Epc { get; set; }
        public string Pc { get; set; }
        public string Tid { get; set; }
        public int Reads { get; set; }
        public DateTime FirstSeen { get; set; }
        public DateTime LastSeen { get; set; }
    }
}
