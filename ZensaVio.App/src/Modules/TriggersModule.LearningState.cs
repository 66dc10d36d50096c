/*
 * Holds the nested types for TriggersModule: a mutable holder for input events gathered for one
 * trigger step, keyed by ulong values, and an exception whose message carries the reason a run
 * stops.
 */
using System.Collections.Concurrent;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using ZensaVio.Group;
using ZensaVio.Launcher;
using ZensaVio.Sim;
using VoiceLink.Config;

namespace ZensaVio.App.Modules;

public sealed partial class TriggersModule
{
    /// <summary>Learning one set of input for a trigger step.</summary>
    private sealed class Learning
    {
        public bool Record;
        public string Trigger = "", Step = "";
        public string Key = "", Title = "";
        public Dictionary<ulong, SimInputEvent> ByHash = new();
        /// <summary>
        /// Stamped in UTC when the instance is created.
        /// </summary>
        public DateTime Since = DateTime.UtcNow;
        /// <summary>
        /// Starts null, since no value is assigned here.
        /// </summary>
        public (SimInputEvent Event, double At)? Last;
        /// <summary>
        /// Has no initializer, so it stays null until it is assigned.
        /// </summary>
        public System.Threading.Timer GiveUp;
        public Dictionary<ulong, int> Moves = new();
        public List<(SimInputEvent Event, double At)> Seq = new();
        public HashSet<ulong> Ignored = new();
    }

    // Ends a trigger run early; the message says why.
    private sealed class StopRun(string why) : Exception(why);
}
