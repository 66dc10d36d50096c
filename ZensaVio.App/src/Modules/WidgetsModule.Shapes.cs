using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using ZensaVio.Dispatch;
using ZensaVio.Overlay;
using ZensaVio.Sim;
using VoiceLink.Config;

namespace ZensaVio.App.Modules;

/// <summary>The Widgets page - four-in-one. Pick what floats above the sim, and the overlay surface.</summary>
public sealed partial class WidgetsModule : IDisposable
{
    /// <summary>
    /// One widget independent of the others: which one, the size picked for it, and its own
    /// look - transparency, accent, orientation, zoom and list depth. Copy and Same copy and compare it.
    /// </summary>
    public sealed partial class On
    {
        /// <summary>Which widget this is.</summary>
        public string Id { get; set; } = "";

        /// <summary>The size picked for the widget.</summary>
        public string Size { get; set; } = "m";

        /// <summary>This widget's own accent colour.</summary>
        public string Accent { get; set; } = "teal";

        /// <summary>This widget's own orientation - which way is up on its map.</summary>
        public string MapUp { get; set; } = "north";

        /// <summary>This widget's own zoom.</summary>
        public double MapZoom { get; set; } = 20;
        /// <summary>
        /// Defaults to true. Copy carries it over, but Same does not compare it, so two widgets
        /// that differ only here, or only in MapZoom, Id or Size, still count as the same look.
        /// </summary>
        public bool MapAuto { get; set; } = true;

        /// <summary>This widget's own list depth.</summary>
        public int Places { get; set; } = 5;

        /// <summary>A copy of its own values.</summary>
        public On Copy() => new()
        {
            Id = Id, Size = Size, Pick = Pick, Look = Look, Transparency = Transparency, Accent = Accent, MapUp = MapUp, MapZoom = MapZoom, MapAuto = MapAuto, Places = Places,
        };

        /// <summary>
        /// The same look? Key, look, transparency, accent, orientation and list depth all match.
        /// </summary>
        public bool Same(On o) => o.Key == Key && o.Look == Look && o.Transparency == Transparency && o.Accent == Accent && o.MapUp == MapUp && o.Places == Places;
    }

    /// <summary>
    /// One placed mini instrument as the OBS browser source needs it to draw: which one (its key), size and look, where it sits, and a version.
    /// </summary>
    public sealed record ObsWidget(string Key, string Size, int Transparency, string Accent, WidgetModel Model, int X, int Y, int Width, int Height, int Version);

    /// <summary>
    /// One widget set sent to the OBS browsers - the render size, its scale and the widgets on it.
    /// </summary>
    public sealed record ObsSetFrame(string Set, int Width, int Height, double Scale, System.Collections.Generic.IReadOnlyList<ObsWidget> Widgets);
}
