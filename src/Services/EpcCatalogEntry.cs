namespace Peldevik.RfidProgrammer.Services
{
    /// <summary>
    /// One reference of the EPC catalogue, as read from a row of the "Catalogue" tab.
    /// </summary>
    internal sealed class EpcCatalogEntry
    {
        public int Number { get; set; }
        public string Epc { get; set; }
        public string Status { get; set; }
        public string Source { get; set; }
        public bool Recommended { get; set; }
        public bool Active { get; set; }
        public string Notes { get; set; }
    }
}
