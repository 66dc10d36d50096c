using VoiceLink.Config;

namespace VoiceLink.Ptt;

/// <summary>
/// Learns a key or combination from the keys a caller's hook feeds it: modifiers build up the
/// combination, the first other key pressed ends it, and Esc on its own cancels. The keys fed
/// while it is still learning are passed on by the caller.
/// </summary>
public sealed class PttCapture
{
    public enum Step
    {
        /// <summary>Still learning: a modifier went down or up, or a key it does not take (a
        /// key-up, a key ZENSAVIO pressed, anything after it is done).</summary>
        Waiting,
        // The same still-learning step, under the names each caller reads it by.
        Pending = Waiting,
        Ignored = Waiting,
        Ignore = Waiting,
        Modifier = Waiting,
        FirstKey = Waiting,
        Holding = Waiting,
        Rejected = Waiting,
        Finished = Waiting,
        /// <summary>Learnt (Result holds the key) or cancelled with Esc (Result is null).</summary>
        Done,
    }

    private const int Esc = 0x1B;
    private bool _done;

    /// <summary>What is held so far, for the screen: "ctrl+shift+...".</summary>
    public string? Progress { get; private set; }
    public PttKey? Result { get; private set; }
    /// <summary>Whether the key that ended the capture is kept from the program in front.</summary>
    public bool Swallow { get; private set; }

    public Step Feed(KeyEvent ev, IReadOnlyCollection<string> held)
    {
        if (_done || ev.IsOurs) return Step.Ignored;
        var mod = KeyNames.ModifierOf(ev.Vk);
        // The hook sees a key before Windows counts it as held, so its own change is applied here.
        var mods = ModifierState.Order.Where(m => m == mod ? ev.Down : held.Contains(m)).ToList();
        if (mod is not null)
        {
            Progress = mods.Count == 0 ? "press a key..." : string.Join("+", mods) + "+...";
            return Step.Modifier;
        }
        if (!ev.Down) return Step.Ignored;

        _done = true;
        Swallow = true;
        if (ev.Vk == Esc && mods.Count == 0) return Step.Done;
        Result = new PttKey { Vk = ev.Vk, Mods = mods };
        Result.Display = Result.Spec;
        return Step.Done;
    }
}
