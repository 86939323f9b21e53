/*
 * Installer custom action that refuses setup unless a host application folder is found under
 * Program Files, and on commit moves a bundled viewer folder and plugin files out of the setup's
 * folder tree to their target places. Install, Commit, Rollback and Uninstall derive the same
 * source tree from the AssemblyPath context parameter: the folder two levels above the assembly
 * holds the viewer and plugin folders. GetInstallDirectories is called again in each phase, so the
 * targets follow whatever host folders exist at that moment. Most file operations swallow their
 * exceptions, so a phase keeps going past single failures.
 */
using System;
using System.IO;
using System.Collections;
using System.Configuration.Install;
using System.Collections.Generic;

namespace InstallCustomActionZbr
{
    [System.ComponentModel.RunInstaller(true)]
    public class InstallCustomActionZbrClass : Installer
    {
        /// <summary>
        /// Returns null without touching anything when the directory already exists; otherwise
        /// returns the newly created directory.
        /// </summary>
        static private DirectoryInfo safeCreateDirectory(string path)
        {
            if (Directory.Exists(path)) return null;
            return Directory.CreateDirectory(path);
        }

        private static string getTempSonyDir()
        {
            // Resolved per running user, since LocalApplicationData differs by account; Uninstall
            // later removes this folder and then its Temp\Sony parent if that parent is empty.
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"Temp\Sony\SpatialRealityDisplayPluginZbr");
        }

        private static string getProgramFilesSonyDir()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), @"Sony\SpatialRealityDisplayPluginZbr");
        }

        /// <summary>
        /// Files are copied without overwrite, so a same-named file already in the destination
        /// makes CopyTo throw and stops the copy partway; callers clear the destination first and
        /// wrap the call in try/catch. Listing subdirectories before creating the destination keeps
        /// a destination nested inside the source from being copied into itself.
        /// </summary>
        private static void copyDirectory(string sourceDir, string destinationDir, bool recursive)
        {
            // Get information about the source directory
            var dir = new DirectoryInfo(sourceDir);

            // Check if the source directory exists
            if (!dir.Exists)
                throw new DirectoryNotFoundException("Source directory not found: " + dir.FullName);

            // Cache directories before we start copying
            DirectoryInfo[] dirs = dir.GetDirectories();

            // Create the destination directory
            Directory.CreateDirectory(destinationDir);

            // Get the files in the source directory and copy to the destination directory
            foreach (FileInfo file in dir.GetFiles())
            {
                string targetFilePath = Path.Combine(destinationDir, file.Name);
                file.CopyTo(targetFilePath);
            }

            // If recursive and copying subdirectories, recursively call this method
            if (recursive)
            {
                foreach (DirectoryInfo subDir in dirs)
                {
                    string newDestinationDir = Path.Combine(destinationDir, subDir.Name);
                    copyDirectory(subDir.FullName, newDestinationDir, true);
                }
            }
        }
        /// <summary>
        /// A missing vendor parent folder makes the second search throw; the catch keeps any
        /// matches already gathered by the first search, and the list is empty when neither pattern
        /// finds anything.
        /// </summary>
        static List<string> GetInstallDirectories()
        {
            string rootPath = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            List<string> retval = new List<string>();

            try
            {
                foreach (var dir in Directory.GetDirectories(rootPath, "Maxon ZBrush 20??", SearchOption.TopDirectoryOnly))
                {
                    retval.Add(dir);
                }
                foreach (var dir in Directory.GetDirectories(Path.Combine(rootPath, @"Pixologic"), "ZBrush 20??", SearchOption.TopDirectoryOnly))
                {
                    retval.Add(dir);
                }
            }
            catch (Exception)
            {
            }
            return retval;
        }


        public InstallCustomActionZbrClass()
        {
        }

        /// <summary>
        /// With no host folder found, this throws InstallException and fails the install phase, so
        /// Commit never moves any files.
        /// </summary>
        public override void Install(IDictionary state)
        {
            base.Install(state);
            if (GetInstallDirectories().Count == 0)
            {
                throw new InstallException("\n\n ZBrush is not installed. \n Cancel installation.");
            }
        }

        public override void Commit(IDictionary savedState)
        {
            base.Commit(savedState);
            // AssemblyPath is the assembly's file path. For example, C:\App\bin\x.dll gives
            // leafAssemblyPath C:\App\bin and parentAssemblyPath C:\App, where the viewer and
            // plugin folders are expected.
            string leafAssemblyPath = System.IO.Directory.GetParent(Context.Parameters["AssemblyPath"]).FullName;
            string parentAssemblyPath = System.IO.Directory.GetParent(leafAssemblyPath).FullName;
            string stateFile = @"InstallCustomActionZbr.InstallState";
            string stateFileFull = Path.Combine(leafAssemblyPath, stateFile);
            // The installer state file written next to the assembly is removed from the installed
            // folder; a failed delete is ignored.
            if (File.Exists(stateFileFull))
            {
                try
                {
                    File.Delete(stateFileFull);
                }
                catch (Exception) { }
            }

            string srcSonyFolder = System.IO.Path.Combine(parentAssemblyPath, "viewer");
            string toSonyFolder = getProgramFilesSonyDir();
            // The case-insensitive comparison skips the whole move when setup already placed
            // viewer at the target. Without it, deleting the target would delete the source.
            if (!string.Equals(srcSonyFolder, Path.Combine(toSonyFolder, "viewer"), StringComparison.OrdinalIgnoreCase))
            {
                if (Directory.Exists(toSonyFolder))
                {
                    try
                    {
                        // Any earlier copy is removed first because copyDirectory will not
                        // overwrite existing files.
                        Directory.Delete(toSonyFolder, true);
                    }
                    catch (Exception) { }
                }
                safeCreateDirectory(toSonyFolder);
                toSonyFolder = Path.Combine(toSonyFolder, "viewer");
                try
                {
                    // Both calls share one try block, so the source is deleted only when the whole
                    // copy succeeded.
                    copyDirectory(srcSonyFolder, toSonyFolder, true);
                    Directory.Delete(srcSonyFolder, true);
                }
                catch (Exception) { }
            }
            var localData = Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData);
            var tempSonyDir = getTempSonyDir();
            if (Directory.Exists(localData))
            {
                // These two folders are only created here; nothing is copied into them.
                safeCreateDirectory(tempSonyDir);
                safeCreateDirectory(@"C:\Users\Public\SRD\bin");
                var installDirectories = GetInstallDirectories();
                if (installDirectories.Count > 0)
                {
                    string srcDir = Path.Combine(parentAssemblyPath, "plugin");
                    string srcPlugin = Path.Combine(srcDir, @"SRDPluginZbrush");
                    string srcPluginZsc = Path.Combine(srcDir, @"SRDPluginZbrush.zsc");
                    bool allCopied = true;
                    foreach (var dstParentDir in installDirectories)
                    {
                        // Each host folder gets the plugin under its ZStartup\ZPlugs64 subfolder.
                        // Old copies are removed first so the non-overwriting copies below can
                        // succeed.
                        string dstDir = Path.Combine(dstParentDir, @"ZStartup\ZPlugs64");
                        string dstPlugin = Path.Combine(dstDir, @"SRDPluginZbrush");
                        string dstPluginZsc = Path.Combine(dstDir, @"SRDPluginZbrush.zsc");
                        if (Directory.Exists(dstPlugin))
                        {
                            try
                            {
                                Directory.Delete(dstPlugin, true);
                            }
                            catch (Exception) { }
                        }
                        if (File.Exists(dstPluginZsc))
                        {
                            try
                            {
                                File.Delete(dstPluginZsc);
                            }
                            catch (Exception) { }
                        }

                        // copyDirectory calls CreateDirectory on dstPlugin again, so creating it
                        // here does not affect the copy.
                        safeCreateDirectory(dstPlugin);
                        try
                        {
                            copyDirectory(srcPlugin, dstPlugin, true);
                            // File.Copy does not overwrite, so this depends on the earlier delete
                            // of dstPluginZsc; a failure here is recorded and the next install
                            // directory is still processed.
                            File.Copy(srcPluginZsc, dstPluginZsc);
                        }
                        catch (Exception) { allCopied = false; }
                    }
                    try
                    {
                        // The plugin source is removed only after every install directory has had
                        // its copy, since each loop pass reads from it; it is kept when a copy failed.
                        if (allCopied) Directory.Delete(srcDir, true);
                    }
                    catch (Exception) { }
                }
            }
        }

        public override void Rollback(IDictionary state)
        {
            base.Rollback(state);
            // Same path derivation as in Commit.
            string leafAssemblyPath = System.IO.Directory.GetParent(Context.Parameters["AssemblyPath"]).FullName;
            string parentAssemblyPath = System.IO.Directory.GetParent(leafAssemblyPath).FullName; 
            if (Directory.Exists(parentAssemblyPath))
            {
                try
                {
                    // Removes the whole folder two levels above the assembly, then its parent
                    // without recursion. That second delete throws, and the error is ignored,
                    // unless the parent is left empty.
                    Directory.Delete(parentAssemblyPath, true);
                    Directory.Delete(System.IO.Directory.GetParent(parentAssemblyPath).FullName, false);
                }
                catch (Exception) { }
            }
        }

        public override void Uninstall(IDictionary state)
        {
            base.Uninstall(state);
            string leafAssemblyPath = System.IO.Directory.GetParent(Context.Parameters["AssemblyPath"]).FullName;
            string parentAssemblyPath = System.IO.Directory.GetParent(leafAssemblyPath).FullName;
            var tempSonyDir = getTempSonyDir();
            // Only the uninstalling user's temp folder is found, since the path comes from that
            // account's LocalApplicationData.
            if (Directory.Exists(tempSonyDir))
            {
                try
                {
                    Directory.Delete(tempSonyDir, true);
                    Directory.Delete(System.IO.Directory.GetParent(tempSonyDir).FullName, false);
                }
                catch (Exception) { }
            }
            var toSonyFolder = getProgramFilesSonyDir();
            var srcSonyFolder = System.IO.Path.Combine(parentAssemblyPath, "viewer");
            // Skipped when setup placed the viewer straight into the target, matching the same
            // check in Commit.
            if (Directory.Exists(toSonyFolder) && !string.Equals(srcSonyFolder, Path.Combine(toSonyFolder, "viewer"), StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    Directory.Delete(toSonyFolder, true);
                    Directory.Delete(System.IO.Directory.GetParent(toSonyFolder).FullName, false);
                }
                catch (Exception) { }
            }

            var path = @"C:\Users\Public\SRD\bin";
            try
            {
                // The shared folder is deleted with its contents. If it is missing, the throw is
                // ignored and the removal of its parent is skipped too.
                Directory.Delete(path, true);
                Directory.Delete(System.IO.Directory.GetParent(path).FullName, false);
            }
            catch (Exception) { }

            // Host folders are searched again here, so a plugin copy in a host folder removed
            // since Commit is not visited.
            var installDirectories = GetInstallDirectories();
            if (installDirectories.Count > 0)
            {
                foreach (var dstParentDir in installDirectories)
                {
                    string dstDir = Path.Combine(dstParentDir, @"ZStartup\ZPlugs64");
                    string dstPlugin = Path.Combine(dstDir, @"SRDPluginZbrush");
                    string dstPluginZsc = Path.Combine(dstDir, @"SRDPluginZbrush.zsc");
                    if (Directory.Exists(dstPlugin))
                    {
                        try
                        {
                            Directory.Delete(dstPlugin, true);
                        }
                        catch (Exception) { }
                    }
                    if (File.Exists(dstPluginZsc))
                    {
                        try
                        {
                            File.Delete(dstPluginZsc);
                        }
                        catch (Exception) { }
                    }
                }
            }
        }

    }
}
