using System;
using System.IO;
using System.Linq;
using System.Text;
using HarmonyLib;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// One run of the stand-in game with the plug-in loaded from its build output, driven by the
/// commands a user types, with its own config folder. Disposing quits the game and undoes the
/// plug-in's Harmony patches.
/// </summary>
public sealed class GameSession : IDisposable
{
    private readonly TextWriter originalOut = Console.Out;
    private readonly StringWriter output = new StringWriter();
    public string ConfigFolder { get; } = Path.Combine(Path.GetTempPath(), "weapon-editor-tests", Guid.NewGuid().ToString("N"));

    public GameSession(params string[] savedWeaponLines)
    {
        Directory.CreateDirectory(ConfigFolder);
        if (savedWeaponLines.Length > 0) File.WriteAllLines(SavedWeaponsFile, savedWeaponLines);
        Console.SetOut(output);
        Program.Start(ConfigFolder, null);
    }

    public string SavedWeaponsFile { get { return Path.Combine(ConfigFolder, "WeaponEditorSavedWeapons.txt"); } }
    public string Log { get { return output.ToString(); } }

    /// <summary>Runs the commands and returns what they printed.</summary>
    public string Run(params string[] commands)
    {
        int start = output.GetStringBuilder().Length;
        foreach (string command in commands) Program.Run(command);
        return output.ToString().Substring(start);
    }

    public void Restart()
    {
        Program.Quit();
        new Harmony("tests").UnpatchAll("test.weaponeditor.menu");
        Program.Start(ConfigFolder, null);
    }

    /// <summary>A saved-weapons line as the plug-in writes it: Base64 of the record's JSON.</summary>
    public static string SavedWeapon(string displayName, string sourceName, int id, string settingsJson)
    {
        string json = "{\"displayName\":\"" + displayName + "\",\"sourceName\":\"" + sourceName + "\",\"id\":" + id + ",\"modId\":9,\"settings\":" + settingsJson + "}";
        return Convert.ToBase64String(Encoding.UTF8.GetBytes(json));
    }

    /// <summary>The editor's preview copy of a game weapon.</summary>
    public static UnityEngine.GameObject Preview(string source) { return UnityEngine.GameObject.Find("WeaponEditorPreviewModel_" + source); }

    /// <summary>A config file of Base64 JSON lines, decoded.</summary>
    public string Decoded(string fileName)
    {
        string path = Path.Combine(ConfigFolder, fileName);
        if (!File.Exists(path)) return string.Empty;
        return string.Join("\n", File.ReadAllLines(path).Select(line => Encoding.UTF8.GetString(Convert.FromBase64String(line))));
    }

    public static int Count(string text, string part)
    {
        return text.Split('\n').Count(line => line.Contains(part));
    }

    public void Dispose()
    {
        Program.Quit();
        new Harmony("tests").UnpatchAll("test.weaponeditor.menu");
        Console.SetOut(originalOut);
        try { Directory.Delete(ConfigFolder, true); } catch (IOException) { }
    }
}
