/*
 * Immutable records pairing a trigger's timing and its steps with their text and labelled
 * alternatives, each step optionally carrying a note.
 */
using System.Collections.Generic;

namespace ZensaVio.Launcher
{
    /// <summary>
    /// Note is empty when the caller omits it.
    /// </summary>
    public sealed record WordsPiece(
        string Text,
        TriggerStep Step,
        IReadOnlyList<(string Label, TriggerStep Step)> Choices,
        string Note = "");

    public sealed record WordsResult(
        TriggerWhen When,
        string WhenText,
        IReadOnlyList<(string Label, TriggerWhen When)> WhenChoices,
        IReadOnlyList<WordsPiece> Steps);
}
