/*
 * Runs InstallDirectory's steps on the folder named by the first argument: canonicalize it, create
 * it if absent, hold it open, print its identity, then remove staged program files.
 */
using System;
using System.IO;

public static class Program
{
    public static void Main(string[] arguments)
    {
        var folder = InstallDirectory.CanonicalPath(arguments[0]);
        Console.WriteLine("canonical: " + folder);
        if (!Path.Exists(folder))
        {
            InstallDirectory.Create(folder);
            Console.WriteLine("created: " + folder);
        }
        // The handle stays open until Main returns, so the removal below runs while the folder is
        // held.
        using var handle = InstallDirectory.Hold(folder);
        Console.WriteLine("identity: " + InstallDirectory.Identity(handle));
        InstallDirectory.RemoveStagedProgramFiles(folder);
        Console.WriteLine("removed staged program files: " + folder);
    }
}
