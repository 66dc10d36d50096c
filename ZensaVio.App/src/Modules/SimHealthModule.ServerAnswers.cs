/*
 * Declares the immutable record types the module uses for add-on notes, per-day pilot counts and
 * server-known entries.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;

namespace ZensaVio.App.Modules;

public sealed partial class SimHealthModule : IDisposable
{
    public sealed partial record CommonRow;
    /// <summary>
    /// Has the same four fields as the first four of NoteRow, which adds a Where string.
    /// </summary>
    public sealed record AddonNote(string Name, string Text, string Date, string Link);
    public sealed partial record NoteRow(string Name, string Text, string Date, string Link, string Where);
    public sealed record DayCount(int Pilots, double Usual, bool Spike, string Build, int BuildPilots);
    /// <summary>
    /// Has the same fields as DayCount, with an extra At string in front.
    /// </summary>
    public sealed record DayAnswer(string At, int Pilots, double Usual, bool Spike, string Build, int BuildPilots);
    public sealed record NotesAnswer(List<AddonNote> Notes);
    public sealed record ServerKnown(string Text, string By, string Date, string Link);
}
