/*
 * Holds one row of the server list that the status JSON reports: the server's id and ProgId, its
 * process, its start time as text, its hit count, and its timing and memory figures. It only
 * carries values set by its caller and computes none of them.
 */
namespace Westwind.WebConnection
{
    /// <summary>
    /// One server process as listed by ShowStatusJson.wc.
    /// </summary>
    public class ServerListItem
    {
        public int ServerId { get; set; }
        public string ProgId { get; set; }
        public string Type { get; set; }
        public int ProcessId { get; set; }
        public string Started { get; set; }
        public int TotalHits { get; set; }
        public decimal TotalSeconds { get; set; }
        public decimal ActiveSeconds { get; set; }
        public decimal AverageRequestMs { get; set; }
        public decimal WorkingSetMb { get; set; }
    }
}
