namespace OpenBve.UserInterface {

    /// <summary>Describes a file that a server provides for download.</summary>
    internal class ServerFileDetails {
        public int file_id;
        public int server_id;
        public string cdn_path;
        public string file_system_path;
        public string checksum;
        /// <summary>
        /// Unsigned, so a negative size cannot be stored here.
        /// </summary>
        public ulong file_size;
        public bool is_zip;
        public string created_at;
    }
}
