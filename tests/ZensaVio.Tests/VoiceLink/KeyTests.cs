/*
 * Covers the key logic that runs without a hook. PttKey writes its spec, matches held modifiers
 * and warns about weak choices. PttCapture learns a key from fed KeyEvents with the modifiers held
 * at each step. KeySender.Compensate rewrites a spec through a modifier swap table, and TestGate
 * decides when the test button sends. The constants are Windows virtual-key codes; Ctrl and Shift
 * are the left-hand keys.
 */
using VoiceLink.Config;
using VoiceLink.Input;
using VoiceLink.Ptt;

namespace ZensaVio.Tests.VoiceLink;

/// <summary>Push-to-talk and the other keys: written as a spec, shown, answered with the
/// modifiers held, and learnt key by key. The hook and SendInput themselves need Windows.</summary>
public class KeyTests
{
    const int Ctrl = 0xA2, Shift = 0xA0, F1 = 0x70, Esc = 0x1B, A = 0x41;

    [Fact]
    public void A_key_is_written_as_its_spec_and_answers_only_to_its_own_modifiers()
    {
        // Modifiers are lower-cased and written in a fixed order, ctrl before shift, whatever
        // order they were given in.
        var key = new PttKey { Vk = F1, Mods = ["shift", "Ctrl"] };
        Assert.Equal("ctrl+shift+f1", key.Spec);
        Assert.Equal("ctrl+shift+f1", key.ToString());
        // With modifiers set, Accepts needs exactly those held: a missing one or an extra one
        // fails.
        Assert.True(key.Accepts(["ctrl", "shift"]));
        Assert.False(key.Accepts(["ctrl"]));
        Assert.False(key.Accepts(["ctrl", "shift", "alt"]));
        // Without modifiers it answers whatever is held.
        Assert.True(new PttKey { Vk = F1 }.Accepts(["alt"]));
        Assert.False(new PttKey().Chosen);
        Assert.Equal("", new PttKey().Spec);
        // A code with no name is written as "vk" and its decimal value: 0xFF is vk255.
        Assert.Equal("vk255", new PttKey { Vk = 0xFF }.Spec);
        // A comma maps to 0xBC, the Windows OEM comma key. A character with no key of its own,
        // such as "é", gives 0.
        Assert.Equal(0xBC, KeyNames.VkOfCharacter(","));
        Assert.Equal(A, KeyNames.VkOfCharacter("A"));
        Assert.Equal(0, KeyNames.VkOfCharacter("é"));
    }

    [Fact]
    public void A_key_on_its_own_or_one_that_types_is_warned_about_and_a_real_combination_is_not()
    {
        // A bare F1 draws a warning. shift+A warns that it types a character, while ctrl+A and
        // shift+F1 do not, and an unset key gives no warning at all.
        Assert.NotNull(PttKey.SingleKeyWarning(new PttKey { Vk = F1 }, "push-to-talk"));
        Assert.Contains("it types", PttKey.SingleKeyWarning(new PttKey { Vk = A, Mods = ["shift"] }, "push-to-talk"));
        Assert.Null(PttKey.SingleKeyWarning(new PttKey { Vk = F1, Mods = ["shift"] }, "push-to-talk"));
        Assert.Null(PttKey.SingleKeyWarning(new PttKey { Vk = A, Mods = ["ctrl"] }, "push-to-talk"));
        Assert.Null(PttKey.SingleKeyWarning(new PttKey(), "push-to-talk"));
    }

    [Fact]
    public void A_combination_is_learnt_step_by_step_and_esc_on_its_own_cancels()
    {
        var learn = new PttCapture();
        // The hook sees ctrl before Windows counts it as held.
        Assert.Equal(PttCapture.Step.Waiting, learn.Feed(new KeyEvent(Ctrl, true, false), []));
        Assert.Equal("ctrl+...", learn.Progress);
        Assert.Equal(PttCapture.Step.Waiting, learn.Feed(new KeyEvent(Shift, true, false), ["ctrl"]));
        Assert.Equal("ctrl+shift+...", learn.Progress);
        // Keys ZENSAVIO presses, and key-ups, are not learnt.
        Assert.Equal(PttCapture.Step.Waiting, learn.Feed(new KeyEvent(A, true, true), ["ctrl", "shift"]));
        Assert.Equal(PttCapture.Step.Waiting, learn.Feed(new KeyEvent(A, false, false), ["ctrl", "shift"]));
        Assert.Null(learn.Result);

        // The held modifiers may come in any order; the result is written ctrl+shift+f1, and
        // Swallow is true.
        Assert.Equal(PttCapture.Step.Done, learn.Feed(new KeyEvent(F1, true, false), ["shift", "ctrl"]));
        Assert.Equal(("ctrl+shift+f1", "ctrl+shift+f1", true), (learn.Result!.Spec, learn.Result.Display, learn.Swallow));
        // Once learnt, nothing more is.
        Assert.Equal(PttCapture.Step.Waiting, learn.Feed(new KeyEvent(A, true, false), []));
        // After Done, a later key leaves the learnt F1 in place.
        Assert.Equal(F1, learn.Result.Vk);

        var cancel = new PttCapture();
        // Esc on its own ends the capture with no result. With ctrl held, Esc is learnt as
        // ctrl+esc instead.
        Assert.Equal(PttCapture.Step.Done, cancel.Feed(new KeyEvent(Esc, true, false), []));
        Assert.Null(cancel.Result);
        var ctrlEsc = new PttCapture();
        ctrlEsc.Feed(new KeyEvent(Esc, true, false), ["ctrl"]);
        Assert.Equal("ctrl+esc", ctrlEsc.Result!.Spec);
    }

    [Fact]
    public void A_combination_is_shown_as_the_keys_pressed_for_it_when_windows_swaps_modifiers()
    {
        var sender = new KeySender();
        // With no swap, Compensate only puts case and order right. A spec it cannot read comes
        // back unchanged.
        Assert.Equal("ctrl+shift+a", sender.Compensate("Shift+CTRL+a"));
        Assert.Equal("not a key", sender.Compensate("not a key"));
        sender.ModifierSwap = new Dictionary<string, string> { ["ctrl"] = "alt", ["alt"] = "ctrl" };
        // Each modifier is swapped and the result written in ctrl, shift, alt order. ctrl+shift+g
        // becomes alt and shift, written shift+alt+g; ctrl+alt+g swaps back to itself, and a lone
        // alt becomes ctrl.
        Assert.Equal("shift+alt+g", sender.Compensate("ctrl+shift+g"));
        Assert.Equal("ctrl+alt+g", sender.Compensate("ctrl+alt+g"));
        Assert.Equal("ctrl", sender.Compensate("alt"));
        RemapDetector.SwapFor("off", out var note);
        Assert.Contains("off", note);
    }

    [Fact]
    public void The_test_button_sends_once_the_sim_is_in_front_and_gives_up_at_its_limit()
    {
        // ZensaVio itself in front means wait, whatever case its name is in.
        Assert.Equal(TestStep.Wait, TestGate.Decide("ZensaVio.exe", "zensavio.exe", true, 0, 10_000));
        // With notepad in front and the third argument false, the answer is wait, just under the
        // 10,000 limit.
        Assert.Equal(TestStep.Wait, TestGate.Decide("notepad.exe", "ZensaVio.exe", false, 9_999, 10_000));
        Assert.Equal(TestStep.Send, TestGate.Decide("FlightSimulator.exe", "ZensaVio.exe", true, 9_999, 10_000));
        // An elapsed time equal to the limit already counts as timed out, even with the sim in
        // front.
        Assert.Equal(TestStep.TimedOut, TestGate.Decide("FlightSimulator.exe", "ZensaVio.exe", true, 10_000, 10_000));
    }
}
