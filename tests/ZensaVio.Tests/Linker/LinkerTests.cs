using System.Diagnostics;
using System.Reflection;
using System.Xml.Linq;

namespace ZensaVio.Tests.Linker;

/// <summary>
/// The file linker's jobs, each run as the README starts it (<c>xvfb-run -a mono ZensaVio.Linker.exe
/// mode,file</c> with MONO_IOMAP=all), from a folder of its own holding the Data.xml the test
/// writes, and driven from inside by the agent (Agent/Agent.cs), which prints what the dialogs show.
/// </summary>
public class LinkerTests : IDisposable
{
    /// <summary>
    /// Each test gets its own folder, removed with everything in it by Dispose, so one run's
    /// Data.xml never reaches another test.
    /// </summary>
    readonly string _dir = Directory.CreateTempSubdirectory("linker").FullName;
    readonly string _file, _other;

    public LinkerTests()
    {
        // The linker runs from a copy of its build folder, so the Data.xml it reads and writes is
        // the one in this test's folder.
        foreach (var f in Directory.GetFiles(Meta("LinkerDir")))
            File.Copy(f, Path.Combine(_dir, Path.GetFileName(f)));
        Directory.CreateDirectory(Path.Combine(_dir, "files"));
        _file = Touch("a.txt");
        _other = Touch("b.txt");
    }

    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public void AddLink_AddsTheFileToAGroupAndToANewOne_Once()
    {
        // Travel already holds the other file and Work is empty. The steps check Travel and type a
        // new group, add, then check Travel again and add a second time.
        WriteData($"<Group><GroupName>Travel</GroupName><File>{_other}</File></Group><Group><GroupName>Work</GroupName></Group>");

        var run = Run("0," + _file, "check:Travel|type:txtGroup=Trips|click:btnAdd|check:Travel|click:btnAdd");

        Assert.Equal(0, run.Exit);
        Assert.Equal([
            $"message: File '{_file}' is linked with 'Travel' Group",
            $"File '{_file}' is linked with 'Trips' Group",
            $"message: File '{_file}' is already linked with 'Travel' Group",
            "tvwGroups: Travel", "tvwGroups: Work", "tvwGroups: Trips"], run.Out);
        // The second add on Travel changed nothing. The new group comes after the existing ones,
        // and the file comes after the one Travel already held.
        Assert.Equal($"Travel: {_other} {_file}; Work: ; Trips: {_file}", Groups());
    }

    [Fact]
    public void AddLink_WithNoDataFile_AsksForAGroupThenNamesTheSeededOne()
    {
        // The first click has no group checked and no name typed, so it only brings up the prompt.
        var run = Run("0," + _file, "click:btnAdd|type:txtGroup=Trips|click:btnAdd");

        Assert.Equal([
            "message: Select atleast one Group or enter a new Group",
            $"message: File '{_file}' is linked with 'Trips' Group",
            "tvwGroups: Trips"], run.Out);
        Assert.Equal($"Trips: {_file}", Groups());
    }

    [Fact]
    public void LinkedFiles_ListsEveryGroupAndTheFilesLinkedWithTheFile()
    {
        // This file is named in Data.xml but never created.
        var gone = Path.Combine(_dir, "files", "gone.txt");
        WriteData($"<Group><GroupName>Travel</GroupName><File>{_file}</File><File>{_other}</File><File>{gone}</File></Group>"
            + $"<Group><GroupName>Work</GroupName><File>{_other}</File></Group>");

        var run = Run("1," + _file);

        // Files no longer on disk are left out; an icon stands in for shell32's under Mono.
        Assert.Equal(0, run.Exit);
        Assert.Equal([
            "tvwFiles: Travel", $"tvwFiles: Travel > {_file}", $"tvwFiles: Travel > {_other}",
            "tvwGroups: Travel", "tvwGroups: Work"], run.Out);
    }

    [Fact]
    public void LinkedFiles_OfAnUnlinkedFile_SaysSoAndEnds()
    {
        WriteData($"<Group><GroupName>Work</GroupName><File>{_other}</File></Group>");

        var run = Run("1," + _file);

        Assert.Equal(0, run.Exit);
        Assert.Equal([$"message: File '{_file}' is not linked with any Group"], run.Out);
    }

    [Fact]
    public void RemoveLink_RemovesTheCheckedGroupsLinkAndSaves()
    {
        WriteData($"<Group><GroupName>Travel</GroupName><File>{_file}</File><File>{_other}</File></Group>"
            + $"<Group><GroupName>Work</GroupName><File>{_file}</File></Group>");

        var run = Run("2," + _file, "check:Travel|click:btnRemove");

        Assert.Equal(0, run.Exit);
        Assert.Equal([$"message: File '{_file}' is removed from 'Travel' Group", "tvwGroups: Work"], run.Out);
        Assert.Equal($"Travel: {_other}; Work: {_file}", Groups());
    }

    [Fact]
    public void ACommandLineWithNoComma_FailsOnTheMissingFileName()
    {
        // With no comma there is no second field to take the file name from.
        var run = Run(_file);

        Assert.NotEqual(0, run.Exit);
        Assert.Contains("IndexOutOfRangeException", run.Err);
        Assert.Empty(run.Out);
    }

    [Theory]
    [InlineData(null)]
    [InlineData("7,")]
    public void AnEmptyCommandLineOrAnUnknownMode_EndsWithNoDialog(string? command)
    {
        // "7," followed by the file name gives a mode the linker does not know.
        var run = Run(command == null ? null : command + _file);

        Assert.Equal(0, run.Exit);
        Assert.Empty(run.Out);
        // Neither case writes a data file.
        Assert.False(File.Exists(Path.Combine(_dir, "Data.xml")));
    }

    (int Exit, string[] Out, string Err) Run(string? command, string steps = "")
    {
        var start = new ProcessStartInfo("xvfb-run") { RedirectStandardOutput = true, RedirectStandardError = true };
        // The agent's steps follow the colon, separated by "|". With no steps, the agent only
        // reports what the dialogs show.
        foreach (var arg in new[] { "-a", "mono", $"--agent={Meta("LinkerAgent")}:{steps}", Path.Combine(_dir, "ZensaVio.Linker.exe") })
            start.ArgumentList.Add(arg);
        if (command != null)
            start.ArgumentList.Add(command);
        start.Environment["MONO_IOMAP"] = "all";
        using var process = Process.Start(start)!;
        // Both streams are read while the process runs, so a full pipe cannot stall the linker
        // while this side waits for it to exit.
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEndAsync();
        if (!process.WaitForExit(120_000))
        {
            // Kill(true) takes the whole tree: xvfb-run, its X server and mono.
            process.Kill(true);
            Assert.Fail("The linker did not end within 2 minutes: " + error.Result);
        }
        // Splitting on '\n' and trimming '\r' gives the same lines whatever the line endings.
        // Blank lines are dropped.
        var lines = output.Result.Split('\n').Select(l => l.TrimEnd('\r')).Where(l => l.Length > 0).ToArray();
        return (process.ExitCode, lines, error.Result);
    }

    void WriteData(string groups) => File.WriteAllText(Path.Combine(_dir, "Data.xml"), "<Data>" + groups + "</Data>");

    /// <summary>Data.xml as "Group: file file; Group: ...", in its order.</summary>
    string Groups() => string.Join("; ", XDocument.Load(Path.Combine(_dir, "Data.xml")).Root!.Elements("Group")
        .Select(g => g.Element("GroupName")!.Value + ": " + string.Join(" ", g.Elements("File").Select(f => f.Value))));

    string Touch(string name)
    {
        var path = Path.Combine(_dir, "files", name);
        File.WriteAllText(path, name);
        return path;
    }

    /// <summary>
    /// First throws if the test assembly lacks the key.
    /// </summary>
    static string Meta(string key) => typeof(LinkerTests).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
        .First(a => a.Key == key).Value!;
}
