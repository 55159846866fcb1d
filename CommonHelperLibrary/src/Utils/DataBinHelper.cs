using System;
using System.IO;
using System.Net;

namespace CommonHelperLibrary.Utils
{
    /// <summary>
    /// The data.bin file: the public key that checks the signature of downloaded catalogs, kept
    /// locally and fetched again after <see cref="DeleteDataBinFile"/>.
    /// </summary>
    public class DataBinHelper
    {
        private readonly FileSystemUtils _dataBin;
        private readonly string _url;

        public DataBinHelper(string path, string url)
        {
            _dataBin = new FileSystemUtils(path);
            _url = url;
        }

        /// <summary>
        /// The content of data.bin, downloaded from the url when there is no local copy; null when
        /// neither gives one.
        /// </summary>
        public string InstallerPublicKey
        {
            get
            {
                try
                {
                    if (!File.Exists(_dataBin.FileInfo.FullName))
                    {
                        _dataBin.CheckAndCreateDirectory();
                        using (var client = new WebClient())
                        {
                            client.DownloadFile(_url, _dataBin.FileInfo.FullName);
                        }
                    }
                    return _dataBin.ReadToEnd();
                }
                catch (Exception)
                {
                    return null;
                }
            }
        }

        public void DeleteDataBinFile()
        {
            FileSystemUtils.DeleteFile(_dataBin.FileInfo.FullName);
        }
    }
}
