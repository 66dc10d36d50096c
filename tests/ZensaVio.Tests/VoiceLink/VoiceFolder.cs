using VoiceLink.Config;

namespace ZensaVio.Tests.VoiceLink;

/// <summary>Tests that use the settings folder (Settings.Dir, named by the static AppName) run
/// one at a time, each with a folder of its own.</summary>
[CollectionDefinition("VoiceLink folder", DisableParallelization = true)]
public class VoiceFolderCollection { }

public abstract class VoiceFolder : IDisposable
{
    readonly string _was = Settings.AppName;

    protected VoiceFolder()
    {
        Settings.AppName = "zv-voicelink-test-" + Guid.NewGuid().ToString("N");
        Directory.CreateDirectory(Dir);
    }

    protected static string Dir => Settings.Dir;

    protected static string At(string name) => Path.Combine(Dir, name);

    public virtual void Dispose()
    {
        Directory.Delete(Dir, true);
        Settings.AppName = _was;
    }
}
