/*
 * Sample-size badge: a code, its arguments and a SampleWeight; the short constructor leaves the
 * arguments empty.
 */
using System.Collections.Generic;

namespace MelraNo.Data;

public sealed record ReliabilityBadge(string Code, IReadOnlyList<object?> Args, SampleWeight Weight)
{
    public ReliabilityBadge(string code, SampleWeight weight) : this(code, [], weight) { }
}
