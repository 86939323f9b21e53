/*
 * Tests the four actions of InstallCustomActionZbrClass by calling them directly on installers
 * built by LayOutPackage, without the Program host. Each test gets its own temporary folder
 * holding a package and the redirected Program Files and data folders. The constructor creates and
 * points to these folders, and Dispose restores the saved values before deleting everything. The
 * assertions check where files end up: the moved viewer, the working folders, and the package root
 * after rollback.
 */
using System;
using System.Collections;
using System.Configuration.Install;
using System.IO;
using Xunit;

namespace InstallCustomActionZbr.Tests
{
    // Under Mono, Program Files is the current directory and local application data is
    // $XDG_DATA_HOME; each test points both at folders of its own. The tests share one class, so
    // xunit never runs them in parallel.
    public class InstallCustomActionZbrClassTests : IDisposable
    {
        /// <summary>
        /// xunit builds a new instance for every test, so each test gets a fresh random folder
        /// under the system temp path.
        /// </summary>
        private readonly string temp = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        /// <summary>
        /// Field initializers run before the constructor body, so these hold the values from before
        /// any redirection.
        /// </summary>
        private readonly string savedCurrentDirectory = Directory.GetCurrentDirectory();
        /// <summary>
        /// This may be null when the variable was unset; setting null back in Dispose removes the
        /// variable again.
        /// </summary>
        private readonly string savedDataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        private readonly string programFiles;
        private readonly string dataHome;

        public InstallCustomActionZbrClassTests()
        {
            // FullName gives absolute paths, so the helpers below still resolve after the current
            // directory changes.
            programFiles = Directory.CreateDirectory(Path.Combine(temp, "programfiles")).FullName;
            dataHome = Directory.CreateDirectory(Path.Combine(temp, "data")).FullName;
            Directory.SetCurrentDirectory(programFiles);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", dataHome);
        }

        public void Dispose()
        {
            // The current directory lies inside temp, so it is moved out before temp is deleted.
            Directory.SetCurrentDirectory(savedCurrentDirectory);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", savedDataHome);
            // The recursive delete also removes whatever a failed test left behind.
            Directory.Delete(temp, true);
        }

        /// <summary>
        /// Under Mono a backslash is an ordinary character in a name, so this names one folder
        /// directly under programFiles.
        /// </summary>
        private string ViewerDestination => Path.Combine(programFiles, @"Sony\SpatialRealityDisplayPluginZbr");
        private string TempSonyDir => Path.Combine(dataHome, @"Temp\Sony\SpatialRealityDisplayPluginZbr");
        /// <summary>
        /// Path.Combine keeps programFiles only while the second part is not rooted, as under Mono,
        /// so the folder stays inside the test's tree.
        /// </summary>
        private string PublicSrdBin => Path.Combine(programFiles, @"C:\Users\Public\SRD\bin");

        // Lays out a package folder as the setup does and returns the installer for its dll.
        private static InstallCustomActionZbrClass LayOutPackage(string root)
        {
            Directory.CreateDirectory(Path.Combine(root, "bin"));
            Directory.CreateDirectory(Path.Combine(root, "viewer", "sub"));
            File.WriteAllText(Path.Combine(root, "viewer", "viewer.exe"), "viewer");
            File.WriteAllText(Path.Combine(root, "viewer", "sub", "data.bin"), "data");
            Directory.CreateDirectory(Path.Combine(root, "plugin", "SRDPluginZbrush"));
            File.WriteAllText(Path.Combine(root, "plugin", "SRDPluginZbrush", "plugin.dll"), "plugin");
            File.WriteAllText(Path.Combine(root, "plugin", "SRDPluginZbrush.zsc"), "zsc");
            var installer = new InstallCustomActionZbrClass { Context = new InstallContext() };
            // The dll itself is never written; the installer is handed only its path, whose bin
            // folder's parent is the package root.
            installer.Context.Parameters["AssemblyPath"] = Path.Combine(root, "bin", "InstallCustomActionZbr.dll");
            return installer;
        }

        [Fact]
        public void InstallRefusesWhenZBrushIsNotInstalled()
        {
            var installer = LayOutPackage(Path.Combine(temp, "package"));

            // The redirected folders hold no ZBrush, so Install must throw InstallException rather
            // than finish.
            var error = Assert.Throws<InstallException>(() => installer.Install(new Hashtable()));
            Assert.Contains("ZBrush is not installed", error.Message);
        }

        [Fact]
        public void CommitMovesViewerAndCreatesWorkingFolders()
        {
            string root = Path.Combine(temp, "package");
            var installer = LayOutPackage(root);
            // The state file sits beside the dll, and Commit is expected to delete it.
            string stateFile = Path.Combine(root, "bin", "InstallCustomActionZbr.InstallState");
            File.WriteAllText(stateFile, "{}");
            // Seeding old.txt shows that Commit replaces the earlier destination contents instead
            // of merging into them.
            Directory.CreateDirectory(ViewerDestination);
            File.WriteAllText(Path.Combine(ViewerDestination, "old.txt"), "old");

            installer.Commit(new Hashtable());

            Assert.False(File.Exists(stateFile));
            Assert.False(Directory.Exists(Path.Combine(root, "viewer")));
            Assert.Equal("viewer", File.ReadAllText(Path.Combine(ViewerDestination, "viewer", "viewer.exe")));
            Assert.Equal("data", File.ReadAllText(Path.Combine(ViewerDestination, "viewer", "sub", "data.bin")));
            Assert.False(File.Exists(Path.Combine(ViewerDestination, "old.txt")));
            Assert.True(Directory.Exists(TempSonyDir));
            Assert.True(Directory.Exists(PublicSrdBin));
        }

        [Fact]
        public void CommitCreatesNoWorkingFoldersWithoutLocalApplicationData()
        {
            var installer = LayOutPackage(Path.Combine(temp, "package"));
            // With the data folder gone, Commit still moves the viewer but creates neither working
            // folder.
            Directory.Delete(dataHome);

            installer.Commit(new Hashtable());

            Assert.True(Directory.Exists(Path.Combine(ViewerDestination, "viewer")));
            Assert.False(Directory.Exists(TempSonyDir));
            Assert.False(Directory.Exists(PublicSrdBin));
        }

        [Fact]
        public void RollbackDeletesPackageRootAndItsParentOnlyWhenEmpty()
        {
            string lonelyParent = Path.Combine(temp, "lonely");
            var lonely = LayOutPackage(Path.Combine(lonelyParent, "package"));
            string sharedParent = Path.Combine(temp, "shared");
            var shared = LayOutPackage(Path.Combine(sharedParent, "package"));
            // The extra file keeps sharedParent non-empty, so only lonelyParent may vanish after
            // rollback.
            File.WriteAllText(Path.Combine(sharedParent, "other.txt"), "other");

            lonely.Rollback(new Hashtable());
            shared.Rollback(new Hashtable());

            Assert.False(Directory.Exists(lonelyParent));
            Assert.False(Directory.Exists(Path.Combine(sharedParent, "package")));
            Assert.True(File.Exists(Path.Combine(sharedParent, "other.txt")));
        }

        [Fact]
        public void UninstallRemovesWhatCommitMade()
        {
            var installer = LayOutPackage(Path.Combine(temp, "package"));
            // Commit runs first so Uninstall has a viewer and working folders to remove.
            installer.Commit(new Hashtable());

            installer.Uninstall(new Hashtable());

            Assert.False(Directory.Exists(TempSonyDir));
            Assert.False(Directory.Exists(ViewerDestination));
            Assert.False(Directory.Exists(PublicSrdBin));
        }

        [Fact]
        public void UninstallFinishesWhenNothingIsInstalled()
        {
            var installer = LayOutPackage(Path.Combine(temp, "package"));

            // Uninstall must not throw when nothing was committed, and must leave the package's
            // own viewer folder alone.
            installer.Uninstall(new Hashtable());

            Assert.True(Directory.Exists(Path.Combine(temp, "package", "viewer")));
        }
    }
}
