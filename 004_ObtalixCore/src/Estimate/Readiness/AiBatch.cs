using System.Collections.Generic;
using System.Text.Json.Nodes;

namespace Obtalix.Core.Estimate.Readiness;

/// <summary>request หนึ่งชุด — Keys: id ใน request → key ของ type</summary>
public sealed record AiBatch(JsonObject Input, IReadOnlyDictionary<string, string> Keys);
