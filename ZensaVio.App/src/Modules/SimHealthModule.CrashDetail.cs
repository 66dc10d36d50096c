using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Web;
using ZensaVio.Sim;
namespace ZensaVio.App.Modules;
public sealed partial class SimHealthModule : IDisposable { public sealed record StepRow(string Label, int Times); public sealed record WasmRow(string Name, double Mb); public sealed record HookRow(string Name, bool Hook, string Why); public sealed record WindowsRow(string At, string Code, string CodeText, string Module, string Offset, int Modules, string Version); public sealed record ChartRow(List<double?> Memory, List<double?> Video, List<double?> Objects, List<double?> Scenery); public sealed record ServerAnswer(int Pilots, ServerKnown Known, string CodeText, string ModuleOwner, string ModuleText, List<CommonRow> Common = null, int CommonOf = 0); public sealed partial record CommonRow(string Name, string Kind, int With, int Of, int OverallWith, int OverallOf); } 
