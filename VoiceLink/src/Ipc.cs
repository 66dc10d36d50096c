/*
 * Declares two immutable records compared by value: a status snapshot and a timed log entry.
 */
using System;
using System.Text.Json;

namespace VoiceLink;

/// <summary>
/// The record is positional, so its constructor takes all fifteen values in declared order.
/// </summary>
public sealed record Status(
    bool Armed, bool Listening, string Mic, bool MicOk, string Ptt,
    string Mode, string Foreground, bool ForegroundAllowed,
    int Phrases, string Model, string[] Latched,
    string Profile, string ProfileId, int Review, string Version);

public sealed record LogLine(DateTime At, string Level, string Text);
