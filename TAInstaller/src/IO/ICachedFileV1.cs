using Newtonsoft.Json;
using System;
using System.IO;
using System.Security.Cryptography;
using System.Xml.Serialization;

namespace TAInstaller.IO
{
    /// <summary>
    /// represent a cached file to serialize and store a kind of cache
    /// ondisk for loading and updating at later stage
    /// </summary>
    public interface ICachedFileV1
    {
        DateTime LastSavedDT { get; }

        System.IO.FileInfo CachedFileInfo { get; }

        /// <summary>
        /// The type is chosen per call, so read back with the same T that was saved.
        /// </summary>
        T Read<T>();

        /// <summary>
        /// Saves the data to be serialized
        /// </summary>
        /// <param name="data">data that should be serialized to disk</param>
        /// <returns></returns>
        bool Save<T>(T data);
    }
}
