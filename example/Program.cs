// Starts the stand-in game with its Core content and this mod folder, then prints what the log
// received and the rows of the mod's settings window.
using System;
using System.IO;
using Verse;

public static class Program
{
    public static void Main()
    {
        string root = AppDomain.CurrentDomain.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "About", "About.xml"))) root = Path.GetDirectoryName(root.TrimEnd('/', '\\'));
        PlayDataLoader.LoadAllPlayData(Path.Combine(root, "stubs", "Core"), root);

        Console.WriteLine("\nLog:");
        Log.Received.ForEach(line => Console.WriteLine("  " + line));
        foreach (Mod mod in LoadedModManager.ModHandles)
        {
            Console.WriteLine("\nMod settings: " + mod.SettingsCategory());
            mod.DoSettingsWindowContents(new UnityEngine.Rect(0f, 0f, 600f, 800f));
            Listing_Standard.Rows.ForEach(row => Console.WriteLine("  " + row));
        }
    }
}
