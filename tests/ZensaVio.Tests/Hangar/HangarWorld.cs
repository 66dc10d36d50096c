using System.Text.Json;
using ZensaVio.Hangar;

namespace ZensaVio.Tests.Hangar;

/// <summary>A sim install, its Community folder, a library beside it and ZENSAVIO's settings folder, all in one
/// temporary folder the test owns.</summary>
internal sealed class HangarWorld : IDisposable
{
    public readonly string Root = Path.Combine(Path.GetTempPath(), "zv-hangar-" + Guid.NewGuid().ToString("N"));
    public string Settings => Path.Combine(Root, "settings");
    public string Packages => Path.Combine(Root, "Packages");
    public string Community => Path.Combine(Packages, "Community");
    /// <summary>Where the hangar puts the library by default: beside the Packages folder.</summary>
    public string Library => Path.Combine(Root, "ZensaVio Library");
    public SimInstall Sim => new("msfs2024", "MSFS 2024", Packages, Community, "Steam");
    public string Running = "";

    public HangarWorld()
    {
        Directory.CreateDirectory(Community);
        Directory.CreateDirectory(Library);
    }

    /// <summary>An add-on folder with its manifest.json, and any other files given as relative path and text.</summary>
    public static string Addon(string parent, string name, string title, string contentType = "SCENERY",
        string creator = "Acme", string version = "1.0.0", params (string Rel, string Text)[] files)
    {
        var dir = Path.Combine(parent, name);
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, "manifest.json"), JsonSerializer.Serialize(new Dictionary<string, string>
        {
            ["title"] = title, ["creator"] = creator, ["package_version"] = version, ["content_type"] = contentType,
        }));
        foreach (var (rel, text) in files) Write(Path.Combine(dir, rel), text);
        return dir;
    }

    public static void Write(string file, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.WriteAllText(file, text);
    }

    /// <summary>A BGL file with one airport in its airport section, laid out as Bgl.ReadAirports reads it.</summary>
    public static byte[] Bgl(string icao, double lat, double lon)
    {
        var b = new byte[92 + 44];
        void U32(int at, uint v) => BitConverter.GetBytes(v).CopyTo(b, at);
        U32(20, 1);                                         // one section
        U32(56, 3); U32(60, 0); U32(64, 1); U32(68, 76);   // airports, 16-byte entries, one of them at 76
        U32(76 + 8, 92); U32(76 + 12, 44);                  // its chain: one 44-byte record at 92
        BitConverter.GetBytes((ushort)0x3c).CopyTo(b, 92);
        U32(94, 44);
        U32(92 + 12, (uint)Math.Round((lon + 180) * 3 * 0x10000000 / 360.0));
        U32(92 + 16, (uint)Math.Round((90 - lat) * 0x20000000 / 180.0));
        U32(92 + 40, ZensaVio.Hangar.Bgl.EncodeIdent(icao));
        return b;
    }

    /// <summary>The hangar as the App makes it, started; the starter list is the one the App ships.</summary>
    public HangarService Start()
    {
        var s = new HangarService(Settings, () => [Sim], () => Running,
            Path.Combine(AppContext.BaseDirectory, "resources", "airports.txt"));
        s.Start();
        return s;
    }

    public void Dispose()
    {
        try { Directory.Delete(Root, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
}
