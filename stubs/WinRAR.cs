// Stand-in for WinRAR.exe, which the programs run to unpack patch archives. Not part of the product.
// Takes "x [switches] <archive> <folder> [switches]" and extracts a zip archive into the folder,
// overwriting existing files. Exit code 0 on success, 2 on an error.
// Under Mono, Environment.GetFolderPath(CommonProgramFiles) is empty, so part 003's patch paths
// are relative to the Common Files folder that the start script runs it in (KD_COMMONFILES),
// while its callers start this program in the patch folder: relative paths are taken from there.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

public static class WinRAR
{
    public static int Main(string[] args)
    {
        List<string> names = new List<string>();
        foreach (string arg in args)
        {
            if (!arg.StartsWith("-"))
            {
                names.Add(arg);
            }
        }
        if (names.Count != 3 || names[0] != "x")
        {
            Console.Error.WriteLine("usage: WinRAR x [switches] <archive> <folder>");
            return 2;
        }
        string commonFiles = Environment.GetEnvironmentVariable("KD_COMMONFILES");
        for (int i = 1; i < names.Count && !string.IsNullOrEmpty(commonFiles); i++)
        {
            names[i] = Path.Combine(commonFiles, names[i]);
        }
        try
        {
            using (ZipArchive archive = ZipFile.OpenRead(names[1]))
            {
                foreach (ZipArchiveEntry entry in archive.Entries)
                {
                    string target = Path.Combine(names[2], entry.FullName.Replace('\\', '/'));
                    if (entry.FullName.EndsWith("/"))
                    {
                        Directory.CreateDirectory(target);
                        continue;
                    }
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    entry.ExtractToFile(target, true);
                }
            }
            return 0;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine(ex.Message);
            return 2;
        }
    }
}
