// Stand-in for the PostgREST server AccountClient and SyncClient call under /rest/v1: tables scoped to the caller's JWT, and the sync RPCs.
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using static MelraNo.Stubs.Http;

namespace MelraNo.Stubs;

internal static class Rest
{
    /// <summary>Table → owner column (row-level security; null = shared), primary key, unique constraints.</summary>
    private static readonly Dictionary<string, (string? Owner, string[] Key, string[][] Unique)> Schema = new()
    {
        ["accounts"] = ("id", ["id"], [["username"]]),
        ["platforms"] = (null, ["id"], [["code"]]),
        ["metric_catalog"] = (null, ["id"], [["code"]]),
        ["devices"] = ("account_id", ["account_id", "device_id"], []),
        ["stat_contexts"] = ("account_id", ["id"], [["account_id", "context_hash"]]),
        ["cloud_players"] = ("account_id", ["id"], [["account_id", "platform_id", "nickname_norm"]]),
        ["device_snapshot_counters"] = ("account_id", ["account_id", "device_id", "context_id", "player_id", "metric_id"], []),
        ["player_metric_counters"] = ("account_id", ["account_id", "context_id", "player_id", "metric_id"], []),
        ["bankroll_movements"] = ("account_id", ["id"], []),
        ["bankroll_snapshots"] = ("account_id", ["id"], []),
    };

    /// <summary>Embeddable tables and the foreign-key column that points at each.</summary>
    private static readonly Dictionary<string, string> Fk = new() { ["cloud_players"] = "player_id", ["metric_catalog"] = "metric_id" };

    private static readonly HashSet<string> Writable = ["accounts", "devices", "cloud_players", "bankroll_movements", "bankroll_snapshots"];
    private static readonly HashSet<string> NotFilters = ["select", "order", "on_conflict", "columns"];

    public static void Map(RouteGroupBuilder g, Store s)
    {
        g.MapGet("/{table}", (string table, HttpRequest r) =>
        {
            if (Check(s, r, table, out var uid) is { } fail) return fail;
            var rows = Order(Filter(Visible(s, table, uid), r.Query).ToList(), r.Query["order"]);
            var m = Regex.Match(r.Headers["Range"].ToString(), @"^(\d+)-(\d*)$");
            int from = m.Success ? int.Parse(m.Groups[1].Value) : 0;
            int to = m.Success && m.Groups[2].Length > 0 ? int.Parse(m.Groups[2].Value) : rows.Count - 1;
            var page = rows.Skip(from).Take(Math.Max(0, to - from + 1)).Select(x => (JsonNode?)Project(s, x, r.Query["select"])).ToArray();
            r.HttpContext.Response.Headers["Content-Range"] = page.Length == 0 ? "*/*" : $"{from}-{from + page.Length - 1}/*";
            return Results.Json(new JsonArray(page));
        });

        g.MapPost("/{table}", (string table, HttpRequest r, JsonNode? body) =>
        {
            if (Check(s, r, table, out var uid) is { } fail) return fail;
            if (!Writable.Contains(table)) return Pg(403, "42501", $"permission denied for table {table}");
            var (owner, key, _) = Schema[table];
            var prefer = r.Headers["Prefer"].ToString();
            var keys = r.Query["on_conflict"].ToString() is { Length: > 0 } oc ? oc.Split(',') : key;
            var rows = (body as JsonArray)?.OfType<JsonObject>().ToList() ?? (body is JsonObject one ? [one] : []);
            if (rows.Any(x => x[owner!] is not null && Text(x[owner!]) != uid))
                return Pg(403, "42501", $"new row violates row-level security policy for table \"{table}\"");
            foreach (var row in rows)
            {
                var copy = (JsonObject)row.DeepClone();
                copy[owner!] = uid;
                var existing = s.Table(table).FirstOrDefault(x => keys.All(k => Text(x[k]) == Text(copy[k])));
                if (existing is not null && prefer.Contains("resolution=ignore-duplicates")) continue;
                if (existing is not null && !prefer.Contains("resolution=merge-duplicates")) return Duplicate(table);
                var next = (JsonObject)(existing?.DeepClone() ?? new JsonObject { ["id"] = Guid.NewGuid().ToString() });
                foreach (var (k, v) in copy) next[k] = v?.DeepClone();
                if (Conflicts(s, table, next, existing)) return Duplicate(table);
                if (existing is not null) s.Table(table).Remove(existing);
                s.Table(table).Add(next);
            }
            return Results.StatusCode(201);
        });

        g.MapPatch("/{table}", (string table, HttpRequest r, JsonObject? body) =>
        {
            if (Check(s, r, table, out var uid) is { } fail) return fail;
            if (!Writable.Contains(table) || body is null) return Pg(403, "42501", $"permission denied for table {table}");
            if (table == "accounts" && body["username"] is { } u && !Regex.IsMatch(u.ToString(), "^[a-z0-9_]{3,20}$"))
                return Pg(400, "23514", "new row for relation \"accounts\" violates check constraint \"accounts_username_check\"");
            var rows = Filter(Visible(s, table, uid), r.Query).ToList();
            foreach (var row in rows)
            {
                var next = (JsonObject)row.DeepClone();
                foreach (var (k, v) in body) next[k] = v?.DeepClone();
                if (Text(next[Schema[table].Owner!]) != uid) return Pg(403, "42501", $"new row violates row-level security policy for table \"{table}\"");
                if (Conflicts(s, table, next, row)) return Duplicate(table);
                foreach (var (k, v) in body) row[k] = v?.DeepClone();
            }
            return r.Headers["Prefer"].ToString().Contains("return=representation")
                ? Results.Json(new JsonArray(rows.Select(x => (JsonNode?)x.DeepClone()).ToArray()))
                : Results.NoContent();
        });

        g.MapPost("/rpc/{fn}", (string fn, HttpRequest r, JsonObject? body) =>
        {
            if (s.Verify(r.Headers.Authorization) is not { } w) return Pg(401, "PGRST301", "JWT invalid or expired");
            switch (fn)
            {
                case "claim_active_device":
                    if (Str(body, "p_device_id") is not { Length: > 0 } device) return Pg(400, "22023", "p_device_id is required");
                    w.A.ActiveDevice = device;
                    Console.WriteLine($"[stand-in] active device of {w.A.Email}: {device}");
                    return Results.NoContent();
                case "push_deltas":
                    return Push(s, w.A, body?["p_payload"] as JsonObject);
                default:
                    return Pg(404, "PGRST202", $"Could not find the function public.{fn} in the schema cache");
            }
        });
    }

    /// <summary>Every row the account owns, table by table (the data export).</summary>
    public static JsonObject OwnRows(Store s, string uid) => new(Schema.Where(t => t.Value.Owner is not null)
        .Select(t => KeyValuePair.Create(t.Key, (JsonNode?)new JsonArray(Visible(s, t.Key, uid).Select(x => (JsonNode?)x.DeepClone()).ToArray()))));

    /// <summary>
    /// Adds one device's deltas: the per-device baseline and the cross-device totals, creating the context, the
    /// players and the metric codes it meets. Only the account's active device may push; an event applies once.
    /// </summary>
    private static IResult Push(Store s, Account a, JsonObject? p)
    {
        var device = Str(p, "device_id");
        var hash = Str(p?["context"], "hash");
        if (device is null || hash is null || Str(p, "event_id") is not { } eventId || p!["players"] is not JsonArray players)
            return Pg(400, "22023", "invalid p_payload");
        if (a.ActiveDevice is { } active && active != device) return Pg(400, "P0001", "device_not_active");
        a.ActiveDevice = device;
        if (!a.Events.Add(eventId)) return Results.Json(new { status = "already_applied" });

        var context = Row(s, "stat_contexts", new() { ["account_id"] = a.Id, ["context_hash"] = hash }, x =>
        {
            x["id"] = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(5)).ToLowerInvariant();
            x["context_json"] = p["context"]!["json"]?.DeepClone();
        });
        var counters = 0;
        foreach (var player in players.OfType<JsonObject>())
        {
            var platform = Row(s, "platforms", new() { ["code"] = Str(player, "platform_code") }, x => x["id"] = s.Table("platforms").Count + 1);
            var cp = Row(s, "cloud_players", new() { ["account_id"] = a.Id, ["platform_id"] = platform["id"]!.DeepClone(), ["nickname_norm"] = Str(player, "nickname_norm") }, x =>
            {
                x["id"] = Guid.NewGuid().ToString();
                x["is_hero"] = false;
                x["note"] = null;
                x["note_updated_at"] = null;
            });
            cp["nickname_raw"] = Str(player, "nickname_raw");
            if (player["is_hero"]?.GetValue<bool>() == true) cp["is_hero"] = true;
            if (Str(player, "note") is { } note)
            {
                cp["note"] = note;
                cp["note_updated_at"] = DateTime.UtcNow.ToString("O");
            }
            foreach (var c in (player["counters"] as JsonArray ?? []).OfType<JsonObject>())
            {
                var metric = Row(s, "metric_catalog", new() { ["code"] = Str(c, "metric_code") }, x => x["id"] = s.Table("metric_catalog").Count + 1);
                long dnum = c["dnum"]?.GetValue<long>() ?? 0, dden = c["dden"]?.GetValue<long>() ?? 0;
                JsonObject Key() => new() { ["account_id"] = a.Id, ["context_id"] = context["id"]!.DeepClone(), ["player_id"] = cp["id"]!.DeepClone(), ["metric_id"] = metric["id"]!.DeepClone() };
                var own = Key();
                own["device_id"] = device;
                foreach (var row in new[] { Row(s, "device_snapshot_counters", own, Zero), Row(s, "player_metric_counters", Key(), Zero) })
                {
                    row["num"] = row["num"]!.GetValue<long>() + dnum;
                    row["den"] = row["den"]!.GetValue<long>() + dden;
                }
                counters++;
            }
        }
        return Results.Json(new { status = "applied", counters });
    }

    private static void Zero(JsonObject x)
    {
        x["num"] = 0L;
        x["den"] = 0L;
    }

    /// <summary>The row matching every field of <paramref name="key"/>, added (with <paramref name="init"/>) when missing.</summary>
    private static JsonObject Row(Store s, string table, JsonObject key, Action<JsonObject> init)
    {
        var found = s.Table(table).FirstOrDefault(x => key.All(k => Text(x[k.Key]) == Text(k.Value)));
        if (found is not null) return found;
        init(key);
        s.Table(table).Add(key);
        return key;
    }

    private static IResult? Check(Store s, HttpRequest r, string table, out string uid)
    {
        uid = s.Verify(r.Headers.Authorization)?.A.Id ?? "";
        if (uid.Length == 0) return Pg(401, "PGRST301", "JWT invalid or expired");
        return Schema.ContainsKey(table) ? null : Pg(404, "42P01", $"relation \"public.{table}\" does not exist");
    }

    private static IEnumerable<JsonObject> Visible(Store s, string table, string uid) =>
        s.Table(table).Where(x => Schema[table].Owner is not { } owner || Text(x[owner]) == uid);

    private static IEnumerable<JsonObject> Filter(IEnumerable<JsonObject> rows, IQueryCollection query) =>
        query.Where(q => !NotFilters.Contains(q.Key)).Aggregate(rows, (acc, q) => acc.Where(x => Match(x[q.Key], q.Value.ToString())));

    /// <summary>PostgREST operators the clients use: eq, neq, is (null/true/false), each negatable with not.</summary>
    private static bool Match(JsonNode? value, string filter)
    {
        if (filter.StartsWith("not.", StringComparison.Ordinal)) return !Match(value, filter[4..]);
        var dot = filter.IndexOf('.');
        var (op, arg) = dot < 0 ? (filter, "") : (filter[..dot], filter[(dot + 1)..]);
        return op switch
        {
            "eq" => Text(value) == arg,
            "neq" => Text(value) != arg,
            "is" => arg == "null" ? value is null : Text(value) == arg,
            _ => false,
        };
    }

    private static List<JsonObject> Order(List<JsonObject> rows, string? order)
    {
        var cmp = Comparer<string?>.Create((x, y) =>
            double.TryParse(x, CultureInfo.InvariantCulture, out var a) && double.TryParse(y, CultureInfo.InvariantCulture, out var b)
                ? a.CompareTo(b) : string.CompareOrdinal(x, y));
        foreach (var term in (order ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries).Reverse())
        {
            var parts = term.Split('.');
            rows = (parts.Contains("desc") ? rows.OrderByDescending(x => Text(x[parts[0]]), cmp) : rows.OrderBy(x => Text(x[parts[0]]), cmp)).ToList();
        }
        return rows;
    }

    /// <summary>The selected columns, with <c>table(columns)</c> embedding the row a foreign key points at.</summary>
    private static JsonObject Project(Store s, JsonObject row, string? select)
    {
        if (string.IsNullOrEmpty(select) || select == "*") return (JsonObject)row.DeepClone();
        var o = new JsonObject();
        int depth = 0, start = 0;
        for (var i = 0; i <= select.Length; i++)
        {
            if (i < select.Length && select[i] != ',') { depth += select[i] == '(' ? 1 : select[i] == ')' ? -1 : 0; continue; }
            if (depth > 0) continue;
            var item = select[start..i];
            start = i + 1;
            var p = item.IndexOf('(');
            if (p < 0) { o[item] = row[item]?.DeepClone(); continue; }
            var name = item[..p];
            var target = Fk.TryGetValue(name, out var fk) ? s.Table(name).FirstOrDefault(x => Text(x["id"]) == Text(row[fk])) : null;
            o[name] = target is null ? null : Project(s, target, item[(p + 1)..^1]);
        }
        return o;
    }

    private static bool Conflicts(Store s, string table, JsonObject next, JsonObject? self) =>
        Schema[table].Unique.Any(cols => cols.All(c => next[c] is not null) && s.Table(table).Any(x => x != self
            && cols.All(c => string.Equals(Text(x[c]), Text(next[c]), StringComparison.OrdinalIgnoreCase))));

    private static IResult Duplicate(string table) => Pg(409, "23505", $"duplicate key value violates unique constraint on \"{table}\"");

    private static IResult Pg(int status, string code, string message) =>
        Results.Json(new { code, message, details = (string?)null, hint = (string?)null }, statusCode: status);

    private static string? Text(JsonNode? n) =>
        n is null ? null : n.GetValueKind() == JsonValueKind.String ? n.GetValue<string>() : n.ToJsonString();
}
