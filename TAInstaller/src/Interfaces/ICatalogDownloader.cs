namespace TAInstaller.Interfaces
{
    /// <summary>
    /// Check CanDownload before Download. A downloader that returns false is passed over, not
    /// treated as an error.
    /// </summary>
    internal interface ICatalogDownloader
    {
        /// <summary>
        /// Validates whether the downloader is able to download
        /// the particular files from a remote source to a localhost
        /// </summary>
        /// <returns>returns true if argument found correct</returns>
        bool CanDownload();

        bool IsAvailable { get; }
        /// <summary>
        /// Downloads the list of files specifies using arguments
        /// <code> 
        /// CanDownload() == true; //only this will download the file
        /// else downloader is getting ignored
        /// </code>
        /// </summary>
        void Download();
    }
}
