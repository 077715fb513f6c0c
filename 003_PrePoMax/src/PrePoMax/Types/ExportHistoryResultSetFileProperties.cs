using System;

namespace PrePoMax
{
    // What the export of history outputs to a text file needs
    [Serializable]
    public class ExportHistoryResultSetFileProperties
    {
        public string FileName { get; set; }
        public string[] HistoryOutputNames { get; set; }
        public string Delimiter { get; set; }

        public ExportHistoryResultSetFileProperties()
        {
            FileName = null;
            HistoryOutputNames = new string[0];
            Delimiter = ",";
        }
    }
}
