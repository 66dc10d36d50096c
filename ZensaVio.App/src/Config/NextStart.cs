using System.Windows;

namespace ZensaVio.App.Config;

/// <summary>
/// Which of this build and its sibling keeps going when both are asked to run: both take the
/// microphone and the flying link, so only one of them may.
/// </summary>
public static class NextStart
{
    public enum Keeps { ThisOne, TheOther }

    /// <summary>This one keeps going when the sibling isn't running; otherwise the pilot chooses.</summary>
    public static Keeps Ask(bool siblingRunning, string sibling)
    {
        if (!siblingRunning) return Keeps.ThisOne;
        string name = sibling.Length > 0 ? sibling : Flavour.SiblingShown.Length > 0 ? Flavour.SiblingShown : "The other copy";
        var answer = MessageBox.Show($"{name} is running. Close it and carry on with {Flavour.Shown}?",
                                     Flavour.Shown, MessageBoxButton.YesNo, MessageBoxImage.Question);
        return answer == MessageBoxResult.Yes ? Keeps.ThisOne : Keeps.TheOther;
    }
}
