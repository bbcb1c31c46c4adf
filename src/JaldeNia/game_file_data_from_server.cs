namespace JaldeNia
{
    /// <summary>A game file that the server's list says must be downloaded.</summary>
    public class game_file_data_from_server
    {
        public string Type;
        public string ServerName;
        public string LocalName;
        public string Crc;
        public string CrcZip;
        public int IsForce;
        public long Size;
        public long ZipSize;
        public long AlreadyDownloaded;
        public long PrevDownloaded;
        public string FileTimeLastWrited;
        public int IsImportant;
    }
}
