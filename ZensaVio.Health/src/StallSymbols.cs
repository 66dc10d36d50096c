using System.Diagnostics;
using System.Globalization;
using System.Text.Json.Serialization;

namespace ZensaVio.Health;

// A module the sim loads at runtime, with its package and size.
public sealed record WasmModule(string File, string Package, long Bytes);

// A simulator step label and how many times it was counted.
public sealed record SimStep(string Label, int Times);

// One frame of a stack: the module and the offset within it.
public sealed record StackFrame(string Module, long Offset)
{
    /// <summary>
    /// Upper-case hex with no padding, for example an offset of 4096 shows as 0x1000. It is left
    /// out of JSON, which already carries Offset.
    /// </summary>
    [JsonIgnore] public string Hex => "0x" + Offset.ToString("X", CultureInfo.InvariantCulture);
}
