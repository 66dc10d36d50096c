namespace VoiceLink.Speech;

public static partial class SimCommands
{
    /// <summary>The name a sim action or event goes by ("sim.gear_up" or "GEAR_UP" is "gear up");
    /// any other input by its own name.</summary>
    public static string NameOf(string input) =>
        Added.FirstOrDefault(a => a.Id == input || a.Event == input).Name ?? input;

    public sealed partial record Said
    {
        /// <summary>Said with "thousand" or "hundred": "eight thousand".</summary>
        public bool Scaled => Thousands.HasValue || Hundreds.HasValue;
    }
}
