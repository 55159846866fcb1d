using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using TAInstaller.Util;

namespace TAInstaller
{
    public static class DirectoryInfoExtensions
    {
        /// <summary>
        /// check if the directory was locked by attempting to rename it to a temp name and see if get error
        /// </summary>
        /// <param name="DirInfo"></param>
        /// <returns></returns>
        public static bool IsLocked(this DirectoryInfo DirInfo)
        {

            DirInfo?.Refresh();
            var tempDirectory = DirInfo?.FullName + "_Temp";
            try
            {
                //no such directory so it's ok
                if (DirInfo == null || !DirInfo.Exists) return false;

                // try to move it to a new directory name
                Directory.Move(DirInfo.FullName, tempDirectory);
            }
            catch (IOException Err)
            {
                // Any other IOException means the first move failed, so there is nothing to
                // move back.
                if(Err?.Message?.Contains("Access to the path") == true)
                    return true;
                Log.Debug($"Error hile checking if directory locked. Reason:{Err}");
                return false;
            }
            catch(Exception ex)
            {
                Log.Debug($"Error hile checking if directory locked. Reason:{ex}");
                return false;
            }
            DirInfo.Refresh();
            // move it back
            Directory.Move(tempDirectory, DirInfo.FullName);
            return false;

        }

        /// <summary>
        /// copy the contents of a directory to anoter
        /// </summary>
        /// <param name="source"></param>
        /// <param name="target"></param>
        public static void CopyTo(this DirectoryInfo source, DirectoryInfo target)
        {
            // Copying a folder onto itself would overwrite each file with itself, so that case is
            // skipped; the comparison ignores case.
            if (source.FullName.ToLower() == target.FullName.ToLower() )
            {
                return;
            }

            // Check if the target directory exists, if not, create it.
            if (Directory.Exists(target.FullName) == false)
            {
                Directory.CreateDirectory(target.FullName);
            }

            // Copy each file into it's new directory.
            foreach (FileInfo fi in source.GetFiles())
            {
                // Existing files in the target are overwritten.
                fi.CopyTo(Path.Combine(target.ToString(), fi.Name), true);
            }


            // Copy each subdirectory using recursion.
            foreach (DirectoryInfo diSourceSubDir in source.GetDirectories())
                {
                DirectoryInfo nextTargetSubDir =
                    target.CreateSubdirectory(diSourceSubDir.Name);
                // Recursion has no depth limit, and a target inside the source would be copied
                // into itself again.
                CopyTo(diSourceSubDir, nextTargetSubDir);
            }

        }

        /// <summary>
        /// Get the latest subfolder 
        /// </summary>
        /// <param name="SourceDirectory"></param>
        /// <returns></returns>
        public static DirectoryInfo GetLatestSubDirectory(this DirectoryInfo SourceDirectory)
        {

            // Refresh runs before the null check, so a null source throws instead of returning
            // null.
            SourceDirectory.Refresh();
            if (SourceDirectory == null)
                return null;

            DirectoryInfo[] subDirectories = SourceDirectory.GetDirectories();

            if (subDirectories == null)
                return null;

            // Newest means latest last-write time, not creation time; returns null when there are
            // no subfolders.
            return (subDirectories.OrderByDescending(d => d.LastWriteTimeUtc)).FirstOrDefault();

        }

        /// <summary>
        /// check if a directory doesn't have files in it
        /// </summary>
        /// <param name="SourceDirectory"></param>
        /// <returns></returns>
        public static bool IsEmpty(this DirectoryInfo SourceDirectory)
        {
            SourceDirectory?.Refresh();
            if (SourceDirectory == null || !SourceDirectory.Exists)
                return true;
            
            // Empty subfolders are ignored, so a tree with folders but no files counts as empty.
            return SourceDirectory.GetFiles("*", SearchOption.AllDirectories).Count() == 0;
        }

    }
}
