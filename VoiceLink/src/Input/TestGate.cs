namespace VoiceLink.Input;

/// <summary>The rule the Test button waits by, in one place.</summary>
public static class TestGate
{
    /// <summary>
    /// TimedOut once the wait has reached its limit; Send when the program in front may have the
    /// key and is not ZENSAVIO itself (whose window the Test button is in); Wait otherwise.
    /// </summary>
    public static TestStep Decide(string foreground, string self, bool foregroundAllows, long elapsedMs, int limitMs)
    {
        if (elapsedMs >= limitMs) return TestStep.TimedOut;
        return foregroundAllows && !foreground.Equals(self, StringComparison.OrdinalIgnoreCase) ? TestStep.Send : TestStep.Wait;
    }
}
