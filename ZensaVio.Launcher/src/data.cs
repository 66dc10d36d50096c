/*
 * LauncherData is the root: it holds a version number, profiles, a LaunchWith string and a list of
 * chosen programs, and each profile holds a list of LaunchStep entries. Every string and list
 * starts non-null, so a newly built object can be walked without null checks.
 */
using System.Collections.Generic;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
namespace ZensaVio.Launcher;
public sealed class LaunchStep {
    public string Id { get; set; } = "";
    public string Kind { get; set; } = "program";
    public string Name { get; set; } = "";
    public string Path { get; set; } = "";
    public string Args { get; set; } = "";
    public bool On { get; set; } = true;
    public string Start { get; set; } = "after";
    // Defaults to 5.
    public int WaitSeconds { get; set; } = 5;
    public bool Admin { get; set; }
    public bool Minimised { get; set; }
}
public sealed class LaunchProfile {
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    /// <summary>
    /// Steps carry no index field, so list order is their only order.
    /// </summary>
    public List<LaunchStep> Steps { get; set; } = new();
}
public sealed class LauncherData {
    public int Version { get; set; } = 1;
    public List<LaunchProfile> Profiles { get; set; } = new();
    public string LaunchWith { get; set; } = "";
    public List<ChosenProgram> Chosen { get; set; } = new();
}
public sealed class ChosenProgram {
    public string Name { get; set; } = "";
    public string Path { get; set; } = "";
}
