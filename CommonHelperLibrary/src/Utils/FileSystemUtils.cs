using System;
using System.Collections.Generic;
using System.IO;

namespace CommonHelperLibrary.Utils
{
    /// <summary>
    /// Reads, writes, copies and deletes one file.
    /// </summary>
    public class FileSystemUtils
    {
        /// <summary>
        /// Files that <see cref="DeleteFile(string, bool)"/> could not delete when asked to retry them; the
        /// installer deletes them again before it exits.
        /// </summary>
        public static ICollection<string> FilesToDelete { get; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        public FileSystemUtils(string path) : this(new FileInfo(path))
        {
        }

        public FileSystemUtils(FileInfo fileInfo)
        {
            FileInfo = fileInfo;
        }

        public FileInfo FileInfo { get; }

        /// <summary>
        /// The whole text of the file; null when the file does not exist.
        /// </summary>
        public string ReadToEnd()
        {
            return File.Exists(FileInfo.FullName) ? File.ReadAllText(FileInfo.FullName) : null;
        }

        /// <summary>
        /// Reads the file while other processes keep it open for writing or deleting. A missing or
        /// unreadable file gives null, or throws when <paramref name="throwOnError"/> is set.
        /// </summary>
        public string ReadToEndWithPermission(bool throwOnError = false)
        {
            try
            {
                using (var stream = new FileStream(FileInfo.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                using (var reader = new StreamReader(stream))
                {
                    return reader.ReadToEnd();
                }
            }
            catch (Exception) when (!throwOnError)
            {
                return null;
            }
        }

        /// <summary>
        /// Replaces the content of the file, creating its folder. False when it cannot be written,
        /// or throws when <paramref name="throwOnError"/> is set.
        /// </summary>
        public bool WriteAllText(string content, bool throwOnError = false)
        {
            try
            {
                CheckAndCreateDirectory();
                File.WriteAllText(FileInfo.FullName, content);
                FileInfo.Refresh();
                return true;
            }
            catch (Exception) when (!throwOnError)
            {
                return false;
            }
        }

        /// <summary>
        /// True when the file existed and is deleted.
        /// </summary>
        public bool Delete()
        {
            bool deleted = DeleteFile(FileInfo.FullName);
            FileInfo.Refresh();
            return deleted;
        }

        public void CheckAndCreateDirectory()
        {
            CreateDirectory(FileInfo.DirectoryName);
        }

        /// <summary>
        /// Copies the file over <paramref name="destination"/>, creating its folder.
        /// </summary>
        public bool CopyTo(string destination, out FileInfo destinationInfo)
        {
            destinationInfo = new FileInfo(destination);
            CreateDirectory(destinationInfo.DirectoryName);
            File.Copy(FileInfo.FullName, destinationInfo.FullName, true);
            destinationInfo.Refresh();
            return destinationInfo.Exists;
        }

        public FileStream FileStream(FileMode mode)
        {
            return new FileStream(FileInfo.FullName, mode);
        }

        /// <summary>
        /// True when the file existed and is deleted. With <paramref name="retryOnExit"/>, a file that
        /// is in use is added to <see cref="FilesToDelete"/> and false is returned; otherwise the
        /// error is thrown.
        /// </summary>
        public static bool DeleteFile(string path, bool retryOnExit = false)
        {
            if (!File.Exists(path))
            {
                return false;
            }
            try
            {
                File.Delete(path);
                return true;
            }
            catch (IOException) when (retryOnExit)
            {
                FilesToDelete.Add(path);
                return false;
            }
        }

        public static void CreateDirectory(string path)
        {
            Directory.CreateDirectory(path);
        }

        public static bool DirectoryExist(string path)
        {
            return Directory.Exists(path);
        }
    }
}
