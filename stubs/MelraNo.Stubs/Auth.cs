// Stand-in for the GoTrue (Supabase Auth) server GoTrueClient calls under /auth/v1; codes it would e-mail are printed on the console.
using System.Text.Json.Nodes;
using static MelraNo.Stubs.Http;

namespace MelraNo.Stubs;

internal static class Auth
{
    private const int MinPassword = 8;
    private static readonly TimeSpan CodeLife = TimeSpan.FromHours(1);

    public static void Map(RouteGroupBuilder g, Store s)
    {
        g.MapPost("/signup", (JsonObject? body) =>
        {
            var email = Str(body, "email")?.Trim();
            var password = Str(body, "password") ?? "";
            if (email is null || !email.Contains('@')) return Err(400, "validation_failed", "Unable to validate email address: invalid format");
            if (password.Length < MinPassword) return Err(422, "weak_password", $"Password should be at least {MinPassword} characters.");
            var a = s.ByEmail(email);
            // A registered address gets a user with no identities, as GoTrue answers with confirmations on.
            if (a is { ConfirmedAt: not null }) return Results.Json(User(a, identities: false));
            if (a is null) a = s.NewAccount(email, password, body?["data"] as JsonObject);
            else a.Password = password;
            Send(a, "signup", a.Email);
            return Results.Json(User(a));
        });

        g.MapPost("/token", (HttpRequest r, JsonObject? body) =>
        {
            switch (r.Query["grant_type"].ToString())
            {
                case "password":
                    var a = s.ByEmail(Str(body, "email"));
                    if (a is null || a.Password != Str(body, "password")) return Err(400, "invalid_credentials", "Invalid login credentials");
                    if (a.ClosingAt is not null) return Err(400, "user_banned", "User is banned");
                    if (a.ConfirmedAt is null) return Err(400, "email_not_confirmed", "Email not confirmed");
                    return Grant(s, a, s.NewSession(a));
                case "refresh_token":
                    // A rotated token stays usable for 10 s, so two callers refreshing together both succeed.
                    var token = Str(body, "refresh_token") ?? "";
                    if (!s.Refresh.TryGetValue(token, out var e) || s.Sessions[e.SessionId].Revoked || e.RotatedAt < DateTime.UtcNow.AddSeconds(-10))
                        return Err(400, "refresh_token_not_found", "Invalid Refresh Token: Refresh Token Not Found");
                    s.Refresh[token] = (e.SessionId, e.RotatedAt ?? DateTime.UtcNow);
                    var session = s.Sessions[e.SessionId];
                    return Grant(s, s.Accounts[session.UserId], session);
                default:
                    return Err(400, "unsupported_grant_type", "Unsupported grant type");
            }
        });

        g.MapPost("/logout", (HttpRequest r) =>
        {
            if (s.Verify(r.Headers.Authorization) is not { } w) return Err(401, "bad_jwt", "Invalid JWT");
            // Only the session behind this token is revoked, and no scope query is read. GoTrue
            // differs: its logout defaults to the global scope and ends every session of the user.
            w.S.Revoked = true;
            return Results.NoContent();
        });

        g.MapPost("/recover", (JsonObject? body) =>
        {
            if (s.ByEmail(Str(body, "email")) is { ClosingAt: null } a) Send(a, "recovery", a.Email);
            return Results.Json(new JsonObject());
        });

        g.MapPost("/resend", (JsonObject? body) =>
        {
            // Any type other than signup is refused here. GoTrue differs: it also resends
            // email_change, sms and phone_change codes.
            if (Str(body, "type") != "signup") return Err(400, "validation_failed", "Unsupported resend type");
            if (s.ByEmail(Str(body, "email")) is { ConfirmedAt: null } a) Send(a, "signup", a.Email);
            return Results.Json(new JsonObject());
        });

        g.MapPost("/verify", (JsonObject? body) =>
        {
            var type = Str(body, "type") ?? "";
            var email = Str(body, "email")?.Trim();
            var a = type == "email_change"
                ? s.Accounts.Values.FirstOrDefault(x => string.Equals(x.NewEmail, email, StringComparison.OrdinalIgnoreCase))
                : s.ByEmail(email);
            if (a is null || !a.Codes.TryGetValue(type, out var code) || code.Code != Str(body, "token") || DateTime.UtcNow - code.At > CodeLife)
                return Err(403, "otp_expired", "Token has expired or is invalid");
            a.Codes.Remove(type);
            if (type == "signup") s.Confirm(a);
            if (type == "email_change")
            {
                a.Email = a.NewEmail!;
                a.NewEmail = null;
            }
            return Grant(s, a, s.NewSession(a));
        });

        g.MapGet("/user", (HttpRequest r) =>
            s.Verify(r.Headers.Authorization) is { } w ? Results.Json(User(w.A)) : Err(401, "bad_jwt", "Invalid JWT"));

        g.MapPut("/user", (HttpRequest r, JsonObject? body) =>
        {
            if (s.Verify(r.Headers.Authorization) is not { } w) return Err(401, "bad_jwt", "Invalid JWT");
            var a = w.A;
            if (Str(body, "password") is { } password)
            {
                if (password.Length < MinPassword) return Err(422, "weak_password", $"Password should be at least {MinPassword} characters.");
                if (password == a.Password) return Err(422, "same_password", "New password should be different from the old password.");
                a.Password = password;
            }
            if (Str(body, "email")?.Trim() is { } email)
            {
                if (!email.Contains('@')) return Err(400, "validation_failed", "Unable to validate email address: invalid format");
                if (s.ByEmail(email) is not null) return Err(422, "email_exists", "A user with this email address has already been registered");
                a.NewEmail = email;
                Send(a, "email_change", email);
            }
            return Results.Json(User(a));
        });
    }

    private static IResult Err(int status, string code, string msg) => Results.Json(new { code = status, error_code = code, msg }, statusCode: status);

    private static void Send(Account a, string kind, string to)
    {
        var code = Store.NewCode();
        a.Codes[kind] = (code, DateTime.UtcNow);
        Console.WriteLine($"[stand-in mail] {kind} code for {to}: {code}");
    }

    private static IResult Grant(Store s, Account a, Session session)
    {
        var (token, expiresAt) = s.Issue(a, session);
        return Results.Json(new
        {
            access_token = token, token_type = "bearer", expires_in = s.TokenSeconds, expires_at = expiresAt,
            refresh_token = s.NewRefresh(session), user = User(a),
        });
    }

    private static JsonObject User(Account a, bool identities = true) => new()
    {
        ["id"] = a.Id, ["aud"] = "authenticated", ["role"] = "authenticated", ["email"] = a.Email,
        ["email_confirmed_at"] = a.ConfirmedAt?.ToString("O"), ["new_email"] = a.NewEmail, ["created_at"] = a.CreatedAt.ToString("O"),
        ["app_metadata"] = new JsonObject { ["provider"] = "email", ["providers"] = new JsonArray("email") },
        ["user_metadata"] = a.Meta.DeepClone(),
        ["identities"] = identities
            ? new JsonArray(new JsonObject { ["id"] = a.Id, ["user_id"] = a.Id, ["provider"] = "email", ["identity_data"] = new JsonObject { ["email"] = a.Email, ["sub"] = a.Id } })
            : new JsonArray(),
    };
}
