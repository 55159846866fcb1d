using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;

namespace TAInstaller.Util
{
    /// <summary>
    /// Keeps the ranks as XML in one file. DataContractSerializer is used, so [DataContract] types
    /// with private setters, such as ProxyList, round-trip. A missing or unreadable file loads as
    /// an empty list.
    /// </summary>
    public class MRUXmlFileStore<T> : IMRUStore<T>
    {
        private readonly string _filePath;
        private readonly DataContractSerializer _serializer = new DataContractSerializer(typeof(List<T>));

        public MRUXmlFileStore(string filePath)
        {
            _filePath = filePath;
        }

        public LinkedList<T> Load()
        {
            try
            {
                if (File.Exists(_filePath))
                {
                    using (FileStream stream = File.OpenRead(_filePath))
                    {
                        return new LinkedList<T>((List<T>)_serializer.ReadObject(stream));
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Warning($"Unable to read MRU file '{_filePath}': {ex.Message}");
            }
            return new LinkedList<T>();
        }

        public void Save(LinkedList<T> ranks)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_filePath)));
            using (FileStream stream = File.Create(_filePath))
            {
                _serializer.WriteObject(stream, new List<T>(ranks));
            }
        }
    }
}
