/*
 * File-system helpers for the installer: fetching a file with progress, unzipping into a cleared
 * folder, recursive copies, clearing a folder with optional rollback, write-access checks, size
 * totals and fixed working paths under local application data. InstallerPath is shared state read
 * by the copy and clear routines. They compare each path to it by exact string equality and skip
 * or rename that file so the running installer is never deleted or overwritten. The "__old__"
 * staging folder used by ClearFolderContents is skipped by GetSize, so leftovers from a failed
 * clear are not counted.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace ZenleNix.Helpers
{
    static class IOHelpers
    {
        /// <summary>
        /// Defaults to this assembly's location. Because comparisons are plain string equality, any
        /// replacement must use the same path form as the enumerated paths.
        /// </summary>
        public static string InstallerPath { get; set; } = typeof(IOHelpers).Assembly.Location;

        /// <summary>
        /// Streams https sources over the network and copies any other source as a local file. On
        /// any failure, including cancellation, the partial destination is deleted and the original
        /// exception is rethrown.
        /// </summary>
        public static async Task Download(string fromPath, string toPath, Action<double> setProgress, 
            CancellationToken cancellationToken)
        {
            try
            {
                string folder = Path.GetDirectoryName(toPath);
                if (!Directory.Exists(folder))
                {
                    Directory.CreateDirectory(folder);
                }
                if (fromPath.StartsWith(@"https://"))
                {
                    // The destination is created, or truncated if it exists, before the request is
                    // made.
                    using (var destinationStream = new FileStream(toPath, FileMode.Create))
                    {
                        // For that host's file URLs, the download query is appended once; the
                        // EndsWith check stops it being added twice.
                        if (fromPath.StartsWith("https://downloads.example/files") 
                            && !fromPath.EndsWith("?type=download"))
                        {
                            fromPath += "?type=download";
                        }
                        var request = (HttpWebRequest) HttpWebRequest.Create(fromPath);
                        request.Method = "GET";
                        request.UserAgent = "EvlavelLauncher";
                        using (var response = await request.GetResponseAsync())
                        {
                            using (var sourceStream = response.GetResponseStream())
                            {
                                int bytesRead = 0;
                                // 0x14000 is 81920 bytes, the same buffer size the local copy
                                // below uses.
                                int bufferSize = 0x14000;
                                var buffer = new byte[bufferSize];
                                // Reads until the stream ends; ContentLength is -1 when the server
                                // sends no length, and then no progress is reported.
                                while (true)
                                {
                                    cancellationToken.ThrowIfCancellationRequested();
                                    int justRead = await sourceStream.ReadAsync(
                                        buffer, 0, bufferSize, cancellationToken);
                                    if (justRead == 0) break;
                                    bytesRead += justRead;
                                    await destinationStream.WriteAsync(
                                        buffer, 0, justRead, cancellationToken);
                                    // Worked example: after 40960 bytes of an 81920-byte response,
                                    // progress is 100.0 * 40960 / 81920 = 50.0.
                                    if (response.ContentLength > 0) setProgress(100.0 * bytesRead / response.ContentLength);
                                }
                                // This only fires when the server declared a length. With -1 no
                                // byte count is smaller, so a cut-off download of unknown length
                                // goes undetected.
                                if (bytesRead < response.ContentLength)
                                {
                                    throw new IOException("The download ended before all of the file was received");
                                }
                            }
                        }
                    }
                }
                else
                {
                    using (var source = new FileStream(fromPath, FileMode.Open))
                    {
                        using (var destination = new FileStream(toPath, FileMode.Create))
                        {
                            // The local copy reports no progress but still honours cancellation.
                            await source.CopyToAsync(destination, 0x14000, cancellationToken);
                        }
                    }
                }
            }
            catch
            {
                try
                {
                    // DeleteFile also removes the destination folder if it is now empty, such as a
                    // folder created above. A failure here is only logged, and the bare throw
                    // still rethrows the download error with its stack.
                    DeleteFile(toPath);
                }
                catch (Exception err)
                {
                    Program.OutputAndLog("Tried downloading but hit error. Deleting partial download file.");
                    Program.HandleNonCriticalError(err);
                }
                throw;
            }
        }

        /// <summary>
        /// Clears the destination without rollback, keeping the installer file, then extracts.
        /// Extraction throws if an entry's target already exists, such as a kept installer with the
        /// same name.
        /// </summary>
        public static void Unzip(string zipFile, string destinationFolder)
        {
            if (!Directory.Exists(destinationFolder))
            {
                Directory.CreateDirectory(destinationFolder);
            }
            ClearFolderContents(destinationFolder, false);
            ZipFile.ExtractToDirectory(zipFile, destinationFolder);
        }

        /// <summary>
        /// Recursive copy. File.Copy is called without overwrite, so an existing target file
        /// throws.
        /// </summary>
        public static void CopyFolderContents(string fromFolder, string toFolder)
        {
            if (!Directory.Exists(toFolder))
            {
                Directory.CreateDirectory(toFolder);
            }
            foreach (string filePath in Directory.EnumerateFiles(fromFolder))
            {
                string fileName = Path.GetFileName(filePath);
                var toFilePath = GetCopyFilePath(toFolder, fileName);
                File.Copy(filePath, toFilePath);
            }
            foreach (string dirPath in Directory.EnumerateDirectories(fromFolder))
            {
                string dirName = Path.GetFileName(dirPath);
                var toDirPath = Path.Combine(toFolder, dirName);
                Directory.CreateDirectory(toDirPath);
                CopyFolderContents(dirPath, toDirPath);
            }
        }

        static string GetCopyFilePath(string folder, string fileName)
        {
            // Worked example: with the installer at C:\App\Setup.exe, copying Setup.exe into
            // C:\App gives C:\App\Setup-pending.exe instead.
            string path = Path.Combine(folder, fileName);
            if (path == InstallerPath)
            {
                // Installer isn't done, so it's just copied to pending file for installing
                // on restart
                return Path.Combine(folder, Path.GetFileNameWithoutExtension(fileName) + "-pending"
                                            + Path.GetExtension(fileName));
            }
            return path;
        }

        public static void SaveFile(string path, string text)
        {
            // Replaces any existing file with the text.
            File.WriteAllText(path, text);
        }

        /// <summary>
        /// With restoreOnException, everything except the installer is first moved into an
        /// "__old__" subfolder, which is then deleted in one step. If anything fails, the moved
        /// items go back. Without it, items are deleted directly, and the first failure leaves the
        /// rest in place.
        /// </summary>
        public static void ClearFolderContents(string path, bool restoreOnException)
        {
            if (Directory.Exists(path))
            {
                if (restoreOnException)
                {
                    string tempMoveFolder = Path.Combine(path, "__old__");
                    // Removes a staging folder left by an earlier failed run so moves into it
                    // cannot collide with old names.
                    if (Directory.Exists(tempMoveFolder))
                    {
                        Directory.Delete(tempMoveFolder, true);
                    }

                    Directory.CreateDirectory(tempMoveFolder);
                    // These lists record exactly what was moved, so the rollback restores only
                    // those items.
                    var movedFiles = new List<string>();
                    var movedDirectories = new List<string>();
                    
                    try
                    {
                        foreach (string filePath in Directory.EnumerateFiles(path))
                        {
                            if (filePath == InstallerPath)
                            {
                                continue;
                            }
                            string fileName = Path.GetFileName(filePath);
                            File.Move(filePath, Path.Combine(tempMoveFolder, fileName));
                            movedFiles.Add(fileName);
                        }

                        foreach (string directoryPath in Directory.EnumerateDirectories(path))
                        {
                            string directoryName = Path.GetFileName(directoryPath);
                            // Skips the staging folder itself, which was just created inside the
                            // same path.
                            if (directoryName == "__old__")
                            {
                                continue;
                            }
                            Directory.Move(directoryPath, Path.Combine(tempMoveFolder, directoryName));
                            movedDirectories.Add(directoryName);
                        }

                        // Reached only after every move succeeded, so partial deletion only
                        // affects staged items.
                        Directory.Delete(tempMoveFolder, true);
                    }
                    catch (Exception exc)
                    {
                        // On failure the staging folder is left in place. A failed restore is
                        // reported as an AggregateException holding both errors; otherwise the
                        // original error is rethrown.
                        try
                        {
                            foreach (var file in movedFiles)
                            {
                                File.Move(Path.Combine(tempMoveFolder, file), Path.Combine(path, file));
                            }

                            foreach (var directory in movedDirectories)
                            {
                                Directory.Move(Path.Combine(tempMoveFolder, directory), Path.Combine(path, directory));
                            }
                        }
                        catch (Exception cleanupExc)
                        {
                            Program.HandleNonCriticalError(cleanupExc);
                            throw new AggregateException("An error occurred removing files, and another error" +
                                                         " occurred trying to restore the old files", exc, cleanupExc);
                        }
                        throw;
                    }
                }
                else
                {
                    foreach (string filePath in Directory.EnumerateFiles(path))
                    {
                        // Never delete the installer. Any process that was executing when installer
                        // was copied over will need it to relaunch installer after
                        if (filePath == InstallerPath)
                        {
                            continue;
                        }
                        File.Delete(filePath);
                    }
                    // Subfolders are deleted recursively; the installer check applies only to
                    // files at this top level.
                    foreach (string directoryPath in Directory.EnumerateDirectories(path))
                    {
                        Directory.Delete(directoryPath, true);
                    }
                }
            }
        }

        /// <summary>
        /// Opening read-write and closing at once proves the file can be written and no conflicting
        /// handle blocks it. A missing file passes. The translated message fills {0} with the path.
        /// </summary>
        public static void EnsureNotLocked(string path)
        {
            if (File.Exists(path))
            {
                try
                {
                    using (new FileStream(path, FileMode.Open, FileAccess.ReadWrite)) { }
                }
                catch (Exception err)
                {
                    Program.HandleNonCriticalError(err);
                    throw new InvalidOperationException(Translations.Translated("Need full write access to" +
                            " '{0}'. Make sure you don't have app files open in other programs and your user" +
                            " account has permission.", path));
                }
            }
        }

        /// <summary>
        /// Folder-wide version of the check, with the same message, built on HasFullWriteAccess.
        /// </summary>
        public static void EnsureFullWriteAccess(string path)
        {
            if (!HasFullWriteAccess(path))
            {
                throw new InvalidOperationException(Translations.Translated("Need full write access to" +
                    " '{0}'. Make sure you don't have app files open in other programs and your user" +
                    " account has permission.", path));
            }
        }

        /// <summary>
        /// Checks a folder's own files first, then recurses into each subfolder depth-first,
        /// returning false at the first file that cannot be opened read-write. A missing path
        /// counts as writable.
        /// </summary>
        public static bool HasFullWriteAccess(string path)
        {
            if (Directory.Exists(path))
            {
                foreach (string filePath in Directory.EnumerateFiles(path))
                {
                    try
                    {
                        using (new FileStream(filePath, FileMode.Open, FileAccess.ReadWrite)) { }
                    }
                    catch
                    {
                        return false;
                    }
                }

                foreach (string dirPath in Directory.EnumerateDirectories(path))
                {
                    if (!HasFullWriteAccess(dirPath))
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// A missing file is a no-op. After deleting, the parent folder is removed if it is now
        /// empty, one level only.
        /// </summary>
        public static void DeleteFile(string path)
        {
            if (!File.Exists(path))
            {
                return;
            }

            File.Delete(path);

            string folder = Path.GetDirectoryName(path);
            if (IsDirectoryEmpty(folder))
            {
                Directory.Delete(folder);
            }
        }

        /// <summary>
        /// If the path is a file, gets the size.
        /// If the path is a folder, gets the total size of all files in the folder recursively.
        /// If the path does not exist, returns 0
        /// </summary>
        public static long GetSize(string path)
        {
            if (File.Exists(path))
            {
                return new FileInfo(path).Length;
            }
            if (Directory.Exists(path))
            {
                long total = 0;
                foreach (string dirPath in Directory.EnumerateDirectories(path))
                {
                    // The name is compared at every level of the recursion, so any folder called
                    // "__old__" is left out of the total.
                    if (Path.GetFileName(dirPath) == "__old__")
                    {
                        continue;
                    }
                    total += GetSize(dirPath);
                }

                foreach (string filePath in Directory.EnumerateFiles(path))
                {
                    total += new FileInfo(filePath).Length;
                }

                return total;
            }

            return 0;
        }

        static bool IsDirectoryEmpty(string path)
        {
            // A missing folder counts as not empty, so DeleteFile never tries to remove it.
            return Directory.Exists(path)
                   && !Directory.EnumerateDirectories(path).Any()
                   && !Directory.EnumerateFiles(path).Any();
        }

        public static void DeleteFolder(string path)
        {
            // Recursive delete; a missing folder is a no-op.
            if (Directory.Exists(path))
            {
                Directory.Delete(path, true);
            }
        }

        /// <summary>
        /// Gets the location to store a download before moving it to a safe location later
        /// </summary>
        public static string GetTempDownloadPath(string sourcePath)
        {            
            // Worked example: a source ending in /files/app.zip maps to pending-downloads\app.zip
            // inside the app's local application data folder, since GetFileName keeps the text
            // after the last separator.
            string installerDownloadsFolder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Evlavel",
                "pending-downloads");
            return Path.Combine(installerDownloadsFolder, Path.GetFileName(sourcePath));
        }

        /// <summary>
        /// The location to cache installers before running them
        /// </summary>
        public static string GetPendingDirectory()
        {
            // Sibling of the pending-downloads folder under the same local application data root.
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Evlavel", "pending");
        }
    }
}
