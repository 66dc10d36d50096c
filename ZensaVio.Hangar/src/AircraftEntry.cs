namespace ZensaVio.Hangar;

/// <summary>
/// One [FLTSIM.n] an aircraft.cfg asks the sim for. Folder is the model folder under SimObjects,
/// Base the last folder its base_container names, Type the ICAO type code (2 to 4 characters, or
/// empty), Name the manufacturer and type the sim shows, Package the add-on's folder name.
/// </summary>
public sealed record AircraftEntry(string Folder, string Base, string Type, string Name, string Package, string Title);

/// <summary>
/// An airframe's own figures from its flight_model.cfg and aircraft.cfg: speeds in knots, the
/// cruise altitude in feet and the maximum gross weight in pounds. Each is null when not known.
/// </summary>
public sealed record AircraftFigures(double? CruiseKt, double? MaxKias, double? MaxMach, double? CruiseAltFt, double? MaxGrossLb)
{
    /// <summary>Whether any of the figures is known.</summary>
    public bool Any => CruiseKt.HasValue || MaxKias.HasValue || MaxMach.HasValue || CruiseAltFt.HasValue || MaxGrossLb.HasValue;
}

/// <summary>One type code the packages provide, with its most common name and the packages behind it.</summary>
public sealed record AircraftType(string Type, string Name, List<string> Packages);
