// Stand-in for a patch installer, what a patch zip carries as <patch name>.exe. Not part of the
// product. It appends "End installation <its own name>" to Backup\KDPatchHistory.log in the
// patches folder one level above its own folder, and ends.
using System;
using System.IO;
using System.Reflection;

public static class PatchInstaller
{
    static readonly char[] separators = { '/', '\\' };

    public static void Main()
    {
        string self = Assembly.GetEntryAssembly().Location;
        string folder = self.Substring(0, self.LastIndexOfAny(separators)).TrimEnd(separators);
        string patches = folder.Substring(0, folder.LastIndexOfAny(separators)).TrimEnd(separators);
        string name = self.Substring(self.LastIndexOfAny(separators) + 1);
        name = name.Substring(0, name.Length - ".exe".Length);
        Directory.CreateDirectory(patches + "/Backup");
        File.AppendAllText(patches + "/Backup/KDPatchHistory.log", "End installation " + name + Environment.NewLine);
    }
}
