// Part of the stand-in for the local mock service (see Program.cs): the e-mail-code account API.
// Codes are real but never mailed: being the mock, request-code hands the code back as dev_code.
// Errors are {"error":{"code":…}}; a missing or dead bearer token gets 401 "unauthorized".
using System.Text.Json;

namespace LiveSubd;

public static class AccountApi
{
    public static void Map(WebApplication app)
    {
        var book = app.Services.GetRequiredService<AccountBook>();

        app.MapPost("/v1/auth/request-code", async (HttpRequest request) =>
        {
            var email = Text(await BodyAsync(request), "email");
            if (!ValidEmail(email)) return Error("invalid_email", 400);
            return Results.Json(new { ok = true, expires_in = 300, dev_code = book.IssueCode(email!) });
        });

        app.MapPost("/v1/auth/verify-code", async (HttpRequest request) =>
        {
            var body = await BodyAsync(request);
            var email = Text(body, "email");
            var code = Text(body, "code");
            if (!ValidEmail(email)) return Error("invalid_email", 400);
            if (code is null || !book.TakeCode(email!, code)) return Error("invalid_code", 400);
            return Tokens(book, book.AccountFor(email!));
        });

        app.MapPost("/v1/auth/refresh", async (HttpRequest request) =>
        {
            var refresh = Text(await BodyAsync(request), "refresh_token");
            var account = refresh is null ? null : book.TakeRefresh(refresh);
            return account is null ? Error("unauthorized", 401) : Tokens(book, account);
        });

        app.MapGet("/v1/me", (HttpRequest request) =>
        {
            if (book.Authorize(request.Headers.Authorization) is not { } account) return Error("unauthorized", 401);
            var used = Interlocked.Read(ref account.UsedMs);
            var remaining = account.RemainingMs;
            return Results.Json(new
            {
                user = new { id = account.Id, email = account.Email },
                // Streams are charged as they go, so nothing is held back: all that remains is available.
                quota = new { remaining_ms = remaining, reserved_ms = 0L, available_ms = remaining, charged_ms = used, used_requests = Interlocked.Read(ref account.Requests) }
            });
        });

        app.MapPost("/v1/auth/logout", (HttpRequest request) =>
        {
            string? authorization = request.Headers.Authorization;
            if (book.Authorize(authorization) is null) return Error("unauthorized", 401);
            book.Revoke(authorization!);
            return Results.Json(new { ok = true });
        });
    }

    private static IResult Tokens(AccountBook book, MockAccount account)
    {
        var (access, refresh) = book.IssueTokens(account);
        return Results.Json(new
        {
            access_token = access, refresh_token = refresh, token_type = "Bearer",
            expires_in = (long)book.AccessLifetime.TotalSeconds,
            user = new { id = account.Id, email = account.Email }
        });
    }

    private static IResult Error(string code, int status) => Results.Json(new { error = new { code } }, statusCode: status);

    private static async Task<JsonElement> BodyAsync(HttpRequest request)
    {
        try
        {
            using var json = await JsonDocument.ParseAsync(request.Body);
            return json.RootElement.Clone();
        }
        catch (JsonException) { return default; }
    }

    private static string? Text(JsonElement body, string name) =>
        body.ValueKind == JsonValueKind.Object && body.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()!.Trim() : null;

    /// <summary>One '@' between a non-empty name and a dotted domain, no spaces.</summary>
    private static bool ValidEmail(string? email)
    {
        if (email is null || email.Length > 254 || email.Any(char.IsWhiteSpace)) return false;
        var at = email.IndexOf('@');
        var domain = at < 1 ? "" : email[(at + 1)..];
        return domain.Contains('.') && !domain.Contains('@') && !domain.StartsWith('.') && !domain.EndsWith('.');
    }
}
