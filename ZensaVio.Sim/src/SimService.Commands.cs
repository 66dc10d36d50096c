using static ZensaVio.Sim.SimConnectLibrary;

namespace ZensaVio.Sim;

public sealed partial class SimService : IDisposable
{
    /// <summary>
    /// One instrument data set: its name, its data definition and request IDs,
    /// the variables it reads, whether it is fast, its bit, and how its reply
    /// is applied to the instruments.
    /// </summary>
    private sealed record InstrGroup(string Name, uint Define, uint Request,
        (string Name, string Units)[] Vars, bool Fast, int Bit,
        Func<SimInstruments, Func<int, double>, SimInstruments> Apply);

    /// <summary>
    /// Mutable accumulator for one airport layout while its parts arrive; the tuple lists stay
    /// unnamed, so their element meaning comes only from the code that fills them.
    /// </summary>
    private sealed class LayoutBuild
    {
        public int Unknown;
        public string Icao = "";
        /// <summary>
        /// Lat and Lon start as NaN rather than zero, so an unset position is never mistaken for a
        /// real coordinate at 0,0.
        /// </summary>
        public double Lat = double.NaN;
        public double Lon = double.NaN;
        public readonly List<(int, double, double)> Points = new();
        public readonly List<(int, double, int, int, int)> Paths = new();
        public readonly List<string> Names = new();
        public readonly List<(int, int, int, double, double, double, double)> Parking = new();
    }

    /// <summary>
    /// Done receives null when no object ID is available; Tail defaults to empty.
    /// </summary>
    private sealed record CreateObjectCmd(string Title, string Livery,
        InitPosition At, Action<uint?> Done, string Tail = "")
        : Outgoing("traffic create");

    /// <summary>
    /// Values pairs with Vars by index, so both arrays should have the same length.
    /// </summary>
    private sealed record SetObjectValuesCmd(uint Id, string Key,
        (string Name, string Units)[] Vars, double[] Values) : Outgoing("object vars");

    private sealed record MoveObjectCmd(uint Id, double Lat, double Lon,
        double AltFt, double Heading) : Outgoing("object move");

    private sealed record RemoveObjectCmd(uint Id) : Outgoing("object remove");

    private sealed record ListObjectsCmd(int Kind,
        Action<IReadOnlyList<SimObjectTitle>> Done) : Outgoing("list of objects");

    private sealed record MailboxWriteCmd(double[] Values) : Outgoing("panel message");
}
