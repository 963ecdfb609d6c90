/*
 * xUnit tests for InstallDirectory, each working inside a fresh temporary folder that Dispose
 * deletes recursively. They cover canonicalizing paths through symbolic links, creating a folder
 * only once, comparing handle identities, what Hold rejects, and that staged removal deletes only
 * files and links and restores everything when any deletion fails.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using Xunit;

public sealed class InstallDirectoryTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own temporary root.
    /// </summary>
    private readonly string root = Directory.CreateTempSubdirectory().FullName;

    public void Dispose()
    {
        Directory.Delete(root, true);
    }

    [Fact]
    public void CanonicalPathResolvesLinksAndKeepsTheMissingTail()
    {
        var real = Directory.CreateDirectory(Path.Combine(root, "real")).FullName;
        Directory.CreateSymbolicLink(Path.Combine(root, "link"), real);

        // Only root/real exists, so a/b is the missing tail: the link resolves to real and a/b is
        // appended unchanged.
        Assert.Equal(Path.Combine(real, "a", "b"), InstallDirectory.CanonicalPath(Path.Combine(root, "link", "a", "b")));
    }

    [Fact]
    public void CreateMakesTheFolderOnce()
    {
        var folder = Path.Combine(root, "made");
        InstallDirectory.Create(folder);

        Assert.True(Directory.Exists(folder));
        // A second Create on an existing folder must throw rather than succeed quietly, carrying
        // native error code 183.
        Assert.Equal(183, Assert.Throws<Win32Exception>(() => InstallDirectory.Create(folder)).NativeErrorCode);
    }

    [Fact]
    public void IdentityTellsFoldersApart()
    {
        var other = Directory.CreateDirectory(Path.Combine(root, "other")).FullName;
        using var first = InstallDirectory.Hold(root);
        using var second = InstallDirectory.Hold(root);
        using var third = InstallDirectory.Hold(other);

        // Two handles to the same folder share an identity, while a different folder yields a
        // different one.
        Assert.Equal(InstallDirectory.Identity(first), InstallDirectory.Identity(second));
        Assert.NotEqual(InstallDirectory.Identity(first), InstallDirectory.Identity(third));
    }

    [Fact]
    public void HoldRefusesLinksFilesAndMissingFolders()
    {
        var link = Path.Combine(root, "link");
        Directory.CreateSymbolicLink(link, Directory.CreateDirectory(Path.Combine(root, "real")).FullName);
        var file = Path.Combine(root, "file");
        File.WriteAllText(file, "file");

        // Links and plain files are refused with InvalidOperationException, whereas a missing path
        // surfaces as the native Win32Exception.
        Assert.Throws<InvalidOperationException>(() => InstallDirectory.Hold(link));
        Assert.Throws<InvalidOperationException>(() => InstallDirectory.Hold(file));
        Assert.Throws<Win32Exception>(() => InstallDirectory.Hold(Path.Combine(root, "missing")));
    }

    [Fact]
    public void RemoveStagedProgramFilesDeletesFilesAndLinksOnly()
    {
        var staged = Path.Combine(root, "staged");
        var bin = Directory.CreateDirectory(Path.Combine(staged, "bin")).FullName;
        var outside = Directory.CreateDirectory(Path.Combine(root, "outside")).FullName;
        var outsideFile = Path.Combine(outside, "kept.txt");
        File.WriteAllText(outsideFile, "kept");
        File.WriteAllText(Path.Combine(staged, "program.exe"), "program");
        var readOnly = Path.Combine(bin, "library.dll");
        File.WriteAllText(readOnly, "library");
        File.SetAttributes(readOnly, FileAttributes.ReadOnly);
        File.CreateSymbolicLink(Path.Combine(bin, "file-link"), outsideFile);
        Directory.CreateSymbolicLink(Path.Combine(staged, "folder-link"), outside);

        InstallDirectory.RemoveStagedProgramFiles(staged);

        // Only the empty bin folder may remain: the plain file, the read-only file and both links
        // are gone, and the folder link was removed without touching anything inside outside.
        Assert.Equal(new[] { bin }, Directory.GetFileSystemEntries(staged, "*", SearchOption.AllDirectories));
        Assert.Equal(new[] { outsideFile }, Directory.GetFileSystemEntries(outside));
        Assert.Equal("kept", File.ReadAllText(outsideFile));
    }

    [Fact]
    public void RemoveStagedProgramFilesCancelsEverythingOnFailure()
    {
        var staged = Directory.CreateDirectory(Path.Combine(root, "staged")).FullName;
        var first = Path.Combine(staged, "first.dll");
        var second = Path.Combine(staged, "second.dll");
        File.WriteAllText(first, "library");
        File.SetAttributes(first, FileAttributes.ReadOnly);
        // link creates a hard link, so second shares first's data and read-only attribute; libc
        // returns 0 on success.
        Assert.Equal(0, link(first, second));

        var failure = Assert.Throws<AggregateException>(() => InstallDirectory.RemoveStagedProgramFiles(staged));

        // At least one inner failure must carry native error code 32, and afterwards both names
        // and the read-only flag must be as they were.
        Assert.Contains(failure.InnerExceptions, inner => inner is Win32Exception error && error.NativeErrorCode == 32);
        Assert.True(File.Exists(first) && File.Exists(second));
        Assert.True(File.GetAttributes(first).HasFlag(FileAttributes.ReadOnly));
    }

    /// <summary>
    /// SetLastError keeps the native error from the call readable afterwards through
    /// Marshal.GetLastWin32Error.
    /// </summary>
    [DllImport("libc", SetLastError = true)]
    private static extern int link(string existing, string created);
}
