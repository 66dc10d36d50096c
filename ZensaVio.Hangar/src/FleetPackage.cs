/*
 * Immutable record holding one package's names, creator, aircraft figures and thumbnail; both
 * picture flags default to false.
 */
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;

namespace ZensaVio.Hangar;

public sealed record FleetPackage(string Name, string Title, string Creator, AircraftFigures Figures,
    string Thumb, bool PicMine = false, bool PicOwn = false);
