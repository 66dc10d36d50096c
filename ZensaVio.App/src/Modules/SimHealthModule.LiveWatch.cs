/*
 * Declares a positional record, nested in SimHealthModule, that gathers one snapshot of live
 * values into a single object; the file holds no logic.
 */
using System;
using System.Collections.Generic;

namespace ZensaVio.App.Modules;

public sealed partial class SimHealthModule : IDisposable
{
    /// <summary>
    /// Advice is the only optional parameter and defaults to null; SimGbHigh and VideoBudgetGb may
    /// be null but must still be passed. The List members stay mutable through init-only
    /// properties.
    /// </summary>
    public sealed record LivePayload(bool Running, string Sim, string Build, string Started,
        string Aircraft, List<double[]> Seconds, string LastAt, int Freezes, int Hitches,
        StallRow Worst, long FreezingMs, bool Hung, double Cpu, double SimGb, double? SimGbHigh,
        double PcGb,
        double PcUsedGb,
        double VideoGb, double? VideoBudgetGb, double Gpu, string Drive, string FreeGb, List<SessionEvent> Session, List<WasmRow> Wasm,
        List<string> Programs,
        bool Report,
        bool Connected,
        bool InFlight,
        bool Frames,
        AdviceRow? Advice = null);
}
