/*
 * Packs a directory into an archive and unpacks an archive into a directory through the native
 * Unlha entry point, and builds error messages from native and managed string resources. Archive
 * and Extract both resolve full paths, switch the process-wide current directory to the working
 * folder, and hand the native call only relative GUID-based names of temporary copies made there.
 * A finally block deletes the temporaries and restores the previous current directory, so each
 * call relies on nothing else changing the current directory while it runs.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Resources;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
namespace Lantevan.WinNcc.NativeInterop
{
        public static class VeldetoApiWrapper
        {
            private static string envelopeFileExtension_;

            /// <summary>
            /// The int is cast unchecked to a native string resource ID, so a negative code wraps
            /// to a large uint; for example, -1 becomes 4294967295.
            /// </summary>
            internal static string GetVeldetoReturnCodeExplanation(int returnCode)
            {
                return Helper.GetStringFromNativeResources((uint) returnCode);
            }
        }

        internal static class Archiver
        {
            /// <summary>
            /// Lazily loaded cache shared by Archive and Extract. It is reloaded from managed
            /// resources whenever it is still null or empty.
            /// </summary>
            private static string archiveFileExtension_;

            /// <summary>
            /// The command line drives the call, and output text is written into the buffer up to
            /// the given size. Callers treat any nonzero return as failure.
            /// </summary>
            [DllImport("unlha32.dll", CallingConvention=CallingConvention.StdCall, EntryPoint="Unlha", CharSet=CharSet.Ansi)]
            private static extern int Unlha(IntPtr hwnd, string cmdLine, StringBuilder output, uint outputSize);
            internal static void Archive(string sourceDirectoryPath, string archiveFilePath)
            {
                if (!Directory.Exists(sourceDirectoryPath))
                {
                    throw new ArgumentException(VeldetoApiWrapper.GetVeldetoReturnCodeExplanation(8), "sourceDirectoryPath");
                }
                // Rejects paths with no file-name part. For example, a path ending in a separator
                // such as "C:\out\" yields an empty name.
                if (string.IsNullOrEmpty(Path.GetFileName(archiveFilePath)))
                {
                    throw new ArgumentException(VeldetoApiWrapper.GetVeldetoReturnCodeExplanation(0xb7), "archiveFilePath");
                }
                // Full paths are resolved before the current directory changes; relative inputs
                // would otherwise resolve against the new directory.
                string sourceFullPath = Path.GetFullPath(sourceDirectoryPath);
                string copyDirectoryName = null;
                int returnCode;
                string archiveName = null;
                string archiveFullPath = Path.GetFullPath(archiveFilePath);
                string commandLine = null;
                string errorCodeMessage;
                StringBuilder output = null;
                string directoryName = Path.GetDirectoryName(archiveFullPath);
                // Makes the archive's folder current, creating it if absent. The returned previous
                // directory is kept for the finally block.
                string previousDirectory = Helper.ChangeCurrentDirectory(directoryName);
                // This relative GUID name places the copy inside the archive's folder.
                // CopyAllDirectoryContents skips it, so this works even when that folder lies
                // within the source.
                copyDirectoryName = Helper.GenerateUniqueFileName();
                try
                {
                    Helper.CopyDirectory(sourceFullPath, copyDirectoryName);
                    if (string.IsNullOrEmpty(archiveFileExtension_))
                    {
                        archiveFileExtension_ = Helper.GetStringFromManagedResources("ArchiveFileExtension");
                    }
                    // The archive is first built under a GUID name in the current folder. It is
                    // then moved to the requested path, so a failed run never leaves a partial
                    // file at the target.
                    archiveName = Helper.GenerateUniqueFileName() + archiveFileExtension_;
                    output = new StringBuilder(0xffff);
                    // With archive name A and copy folder C, this yields a /r /x /n /gm /m /a "A"
                    // "C\".
                    commandLine = "a /r /x /n /gm /m /a \"" + archiveName + "\" \"" + copyDirectoryName + @"\" + "\"";
                    returnCode = Unlha(IntPtr.Zero, commandLine, output, (uint)output.Capacity);
                    if (0 != returnCode)
                    {
                        // The managed format string receives the native return code as its {0}
                        // argument.
                        errorCodeMessage = string.Format(Helper.GetStringFromManagedResources("ArchiveFunctionErrorCode"), returnCode);
                        throw new Exception(VeldetoApiWrapper.GetVeldetoReturnCodeExplanation(0x46) + " " + errorCodeMessage);
                    }
                    // File.Move throws if the destination already exists. The finally block then
                    // removes the temporary archive.
                    File.Move(archiveName, archiveFullPath);
                }
                finally
                {
                    // Runs on success and failure alike. Before archiveName is assigned it is
                    // null, and File.Exists returns false for null, so nothing is deleted.
                    if (Directory.Exists(copyDirectoryName))
                    {
                        Directory.Delete(copyDirectoryName, true);
                    }
                    if (File.Exists(archiveName))
                    {
                        File.Delete(archiveName);
                    }
                    Helper.ChangeCurrentDirectory(previousDirectory);
                }
            }

            internal static void Extract(string archiveFilePath, string destinationDirectoryPath)
            {
                if (!File.Exists(archiveFilePath))
                {
                    throw new ArgumentException(VeldetoApiWrapper.GetVeldetoReturnCodeExplanation(4), "archiveFilePath");
                }
                string archiveFullPath = Path.GetFullPath(archiveFilePath);
                string archiveCopyName = null;
                int returnCode;
                string errorCodeMessage = null;
                StringBuilder output = null;
                string commandLine = null;
                // The extract command names no target folder, so the destination is made current,
                // and created if missing, before the native call.
                string previousDirectory = Helper.ChangeCurrentDirectory(Path.GetFullPath(destinationDirectoryPath));
                if (string.IsNullOrEmpty(archiveFileExtension_))
                {
                    archiveFileExtension_ = Helper.GetStringFromManagedResources("ArchiveFileExtension");
                }
                // The archive is copied under a GUID name into the destination so the native call
                // gets a relative name. The copy is deleted in finally, so the source archive file
                // itself is never passed to it.
                archiveCopyName = Helper.GenerateUniqueFileName() + archiveFileExtension_;
                try
                {
                    File.Copy(archiveFullPath, archiveCopyName);
                    output = new StringBuilder(0xffff);
                    commandLine = "e /x /c /n /gm /m /a \"" + archiveCopyName + "\"";
                    returnCode = Unlha(IntPtr.Zero, commandLine, output, (uint)output.Capacity);
                    if (0 != returnCode)
                    {
                        errorCodeMessage = string.Format(Helper.GetStringFromManagedResources("ArchiveFunctionErrorCode"), returnCode);
                        throw new Exception(VeldetoApiWrapper.GetVeldetoReturnCodeExplanation(0x45) + " " + errorCodeMessage);
                    }
                }
                finally
                {
                    if (File.Exists(archiveCopyName))
                    {
                        File.Delete(archiveCopyName);
                    }
                    Helper.ChangeCurrentDirectory(previousDirectory);
                }
            }
        }

        internal static class Helper
        {
            [DllImport("user32.dll", SetLastError=true, CharSet=CharSet.Auto, EntryPoint="LoadString", CallingConvention=CallingConvention.StdCall)]
            private static extern int LoadString(IntPtr moduleHandle, uint stringID, StringBuilder buffer, uint bufferSize);
            /// <summary>
            /// Returns the directory that was current before the call. A null or empty argument
            /// changes nothing, which lets the returned value be passed back to undo the switch.
            /// For example, Path.GetDirectoryName of a root path gives null.
            /// </summary>
            internal static string ChangeCurrentDirectory(string newCurrentDirectoryPath)
            {
                string currentDirectory = Directory.GetCurrentDirectory();
                if (!string.IsNullOrEmpty(newCurrentDirectoryPath))
                {
                    if (!Directory.Exists(newCurrentDirectoryPath))
                    {
                        Directory.CreateDirectory(newCurrentDirectoryPath);
                    }
                    Directory.SetCurrentDirectory(newCurrentDirectoryPath);
                }
                return currentDirectory;
            }

            /// <summary>
            /// Recursively copies files first and then subfolders, overwriting existing files in
            /// the target.
            /// </summary>
            private static void CopyAllDirectoryContents(DirectoryInfo sourceDI, DirectoryInfo targetDI, DirectoryInfo rootTargetDI)
            {
                if (!Directory.Exists(targetDI.FullName))
                {
                    Directory.CreateDirectory(targetDI.FullName);
                }
                FileInfo[] files = sourceDI.GetFiles();
                for (int i = 0; i < files.Length; i++)
                {
                    FileInfo file = files[i];
                    file.CopyTo(Path.Combine(targetDI.FullName, file.Name), true);
                }
                DirectoryInfo[] directories = sourceDI.GetDirectories();
                for (int j = 0; j < directories.Length; j++)
                {
                    DirectoryInfo directory = directories[j];
                    // Skips the copy's own root folder wherever it lies inside the source, which stops
                    // the copy from descending into its own output without end.
                    if (directory.FullName != rootTargetDI.FullName)
                    {
                        DirectoryInfo target = targetDI.CreateSubdirectory(directory.Name);
                        CopyAllDirectoryContents(directory, target, rootTargetDI);
                    }
                }
            }

            /// <summary>
            /// The target is passed as both the current and the root target, so every nested level
            /// compares against the top-level copy folder.
            /// </summary>
            internal static void CopyDirectory(string sourceDirectoryPath, string targetDirectoryPath)
            {
                if (!Directory.Exists(sourceDirectoryPath))
                {
                    throw new ArgumentException(VeldetoApiWrapper.GetVeldetoReturnCodeExplanation(8), "sourceDirectoryPath");
                }
                DirectoryInfo sourceDI = new DirectoryInfo(sourceDirectoryPath);
                DirectoryInfo targetDI = new DirectoryInfo(targetDirectoryPath);
                CopyAllDirectoryContents(sourceDI, targetDI, targetDI);
            }

            internal static string GenerateUniqueFileName()
            {
                return Guid.NewGuid().ToString();
            }

            internal static string GetStringFromManagedResources(string stringName)
            {
                // Looks up the resource base name "NativeInterop" in this assembly using
                // CurrentCulture. ResourceManager returns null for a missing name, and Archive and
                // Extract then treat null as an empty extension.
                ResourceManager manager = new ResourceManager("NativeInterop", Assembly.GetExecutingAssembly());
                CultureInfo currentCulture = Thread.CurrentThread.CurrentCulture;
                return manager.GetString(stringName, currentCulture);
            }

            internal static string GetStringFromNativeResources(uint stringID)
            {
                // Strings are loaded from the native string table of the module that holds this
                // class.
                IntPtr moduleHandle = Marshal.GetHINSTANCE(typeof(Helper).Module);
                // A capacity of 0x1001 gives 4097 characters, and the same capacity is passed to
                // LoadString as the buffer size.
                StringBuilder buffer = new StringBuilder(0x1001);
                int length = LoadString(moduleHandle, stringID, buffer, (uint)buffer.Capacity);
                // A zero length means the string was not found or the call failed.
                // SetLastError=true on the import makes the last Win32 error readable here.
                if (0 == length)
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }
                return buffer.ToString();
            }
        }
}
