/*
 * Holds a status and text, plus a link and latest value that default to empty strings.
 */
namespace ZensaVio.Hangar;

public sealed record UpdateAnswer(string Status, string Text, string Url = "", string Latest = "");
