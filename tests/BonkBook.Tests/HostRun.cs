using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Text;
using Newtonsoft.Json.Linq;

/// <summary>
/// One start of the host program, so of the plug-in, in its own process and folders: every test
/// starts from Plugin.Awake with nothing left over from another test.
/// </summary>
internal sealed class HostRun : IDisposable
{
    /// <summary>You (team 1), Bob (Steam, team 2) and Carol (EOS id only, team 3).</summary>
    public const string Lobby = "local steam:76561198000000001 Me 1\njoin steam:76561198000000002 Bob 2\njoin eos:CAROL Carol 3\n";
    public const string Bob = "steam:76561198000000002", Carol = "eos:CAROL";

    public readonly string Dir = Path.Combine(Path.GetTempPath(), "bonkbook-test-" + Guid.NewGuid().ToString("N"));
    public string CfgFile => Path.Combine(Dir, "config", "com.milarex.sbg.bonkbook.cfg");
    public string OldStatsFile => Path.Combine(Dir, "config", "com.milarex.sbg.bonkbook.stats.json");
    public string StatsFile => Path.Combine(Dir, "data", "BonkBook", "stats.json");
    public string MarkerFile => Path.Combine(Dir, "data", "BonkBook", "cloud-synced");
    public string CloudFile => Path.Combine(Dir, "cloud", "BonkBook.json.gz");
    public JObject Stats => JObject.Parse(File.ReadAllText(StatsFile));

    /// <summary>Runs the script (then quit) and returns everything the host printed.</summary>
    public string Play(string script)
    {
        var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true };
        foreach (string arg in new[] { Path.Combine(AppContext.BaseDirectory, "Host.dll"), "--config", Path.Combine(Dir, "config"),
                     "--data", Path.Combine(Dir, "data"), "--cloud", Path.Combine(Dir, "cloud"), "--debug" })
            start.ArgumentList.Add(arg);
        using Process host = Process.Start(start)!;
        host.StandardInput.Write(script + "\nquit\n");
        host.StandardInput.Close();
        string output = host.StandardOutput.ReadToEnd();
        host.WaitForExit();
        return output.Replace("\r\n", "\n");
    }

    public void Write(string path, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
    }

    public void WriteCloud(string json)
    {
        using var gz = new MemoryStream();
        using (var zip = new GZipStream(gz, CompressionLevel.Optimal, true)) zip.Write(Encoding.UTF8.GetBytes(json));
        Directory.CreateDirectory(Path.GetDirectoryName(CloudFile)!);
        File.WriteAllBytes(CloudFile, gz.ToArray());
    }

    public JObject ReadCloud()
    {
        using var zip = new GZipStream(File.OpenRead(CloudFile), CompressionMode.Decompress);
        return JObject.Parse(new StreamReader(zip).ReadToEnd());
    }

    /// <summary>A saved stats file: all-time totals, and opponents as key → (you KO'd, KO'd you).</summary>
    public static string SavedStats(DateTime savedUtc, int knockoutsDealt, params (string Key, string Name, int Dealt, int Received)[] opponents)
    {
        var map = new JObject();
        foreach (var o in opponents)
            map[o.Key] = new JObject { ["LastKnownName"] = o.Name, ["KnockedOutByMe"] = o.Dealt, ["KnockedMeOut"] = o.Received };
        return new JObject
        {
            ["SchemaVersion"] = 3,
            ["LastSavedUtc"] = savedUtc,
            ["Totals"] = new JObject { ["KnockoutsDealt"] = knockoutsDealt },
            ["Opponents"] = map,
        }.ToString();
    }

    public void Dispose()
    {
        try { Directory.Delete(Dir, true); }
        catch (IOException) { }
    }
}
