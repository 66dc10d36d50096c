namespace ZensaVio.Hangar;

/// <summary>Where a place is by its code, and its name: what Dispatch asks of an airport index.</summary>
public interface ITerrainIndex
{
    /// <summary>Where the place is; false when it is not known.</summary>
    bool TryPlace(string code, out double lat, out double lon);

    /// <summary>The place's name, or "" when none is known.</summary>
    string Name(string code);
}
