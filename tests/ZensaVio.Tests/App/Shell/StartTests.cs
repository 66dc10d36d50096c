using System.Reflection;
using System.Resources;
using System.Xml.Linq;

namespace ZensaVio.Tests.App.Shell;

/// <summary>The program's start: the window App.xaml names is compiled where WPF looks for it.</summary>
public class StartTests
{
    [Fact]
    public void The_window_App_starts_is_a_resource_of_the_built_App()
    {
        var appXaml = typeof(StartTests).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .First(a => a.Key == "AppXaml").Value!;
        var startupUri = (string)XDocument.Load(appXaml).Root!.Attribute("StartupUri")!;
        // A relative StartupUri resolves from the application's root (pack://application:,,,/): the
        // part's name, lower case, with a compiled page's .baml for .xaml.
        var wanted = Path.ChangeExtension(startupUri.TrimStart('/'), ".baml").ToLowerInvariant();

        var app = Assembly.Load("ZensaVio.App");
        using var stream = app.GetManifestResourceStream("ZensaVio.App.g.resources")!;
        using var reader = new ResourceReader(stream);
        var names = reader.Cast<System.Collections.DictionaryEntry>().Select(e => (string)e.Key).ToList();
        Assert.Contains(wanted, names);
    }
}
