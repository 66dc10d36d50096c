/*
 * Describes one runway by both ends' coordinates and names, length, true heading and surface.
 */
namespace ZensaVio.Sim;

public sealed record SimRunway(
    double Lat1,
    double Lon1,
    double Lat2,
    double Lon2,
    string End1,
    string End2,
    int LengthFt,
    double HeadingTrue,
    string Surface);
