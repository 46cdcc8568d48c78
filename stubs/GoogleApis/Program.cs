// Stand-in for Google's OAuth 2.0 and Calendar v3 endpoints, for runs and tests of the Google Calendar plug-in.
// It knows one OAuth client (--ClientId, --ClientSecret), hands out authorisation codes and tokens for it and refuses
// any other client; it keeps the events added to it in memory and lists a calendar's events in a time range.
// Start: dotnet run --project stubs/GoogleApis -- --urls http://127.0.0.1:PORT --ClientId ID --ClientSecret SECRET
using System.Collections.Concurrent;
using Microsoft.AspNetCore.WebUtilities;

namespace GoogleApis;

public record EventTime(DateTimeOffset? DateTime, string Date)
{
    [System.Text.Json.Serialization.JsonIgnore]
    public DateTimeOffset Value => DateTime ?? DateTimeOffset.Parse(Date);
}

public record CalendarEvent(string Id, string Summary, string Description, EventTime Start, EventTime End);

public class Program
{
    public static void Main(string[] args) => Build(args).Run();

    public static WebApplication Build(string[] args)
    {
        var app = WebApplication.CreateBuilder(args).Build();
        var clientId = app.Configuration["ClientId"] ?? "manictime";
        var clientSecret = app.Configuration["ClientSecret"] ?? "secret";
        var codes = new ConcurrentDictionary<string, string>();
        var accessTokens = new ConcurrentDictionary<string, bool>();
        var refreshTokens = new ConcurrentDictionary<string, bool>();
        var calendars = new ConcurrentDictionary<string, ConcurrentQueue<CalendarEvent>>();
        string NewToken() => Guid.NewGuid().ToString("N");

        // The sign-in page: it signs in at once and sends the browser back with a code.
        app.MapGet("/o/oauth2/v2/auth", (string client_id, string redirect_uri, string state) =>
        {
            if (client_id != clientId)
                return Results.BadRequest(new { error = "invalid_client" });
            var code = NewToken();
            codes[code] = redirect_uri;
            return Results.Redirect(QueryHelpers.AddQueryString(redirect_uri, new Dictionary<string, string> { ["code"] = code, ["state"] = state }));
        });

        app.MapPost("/token", async (HttpRequest request) =>
        {
            var form = await request.ReadFormAsync();
            if (form["client_id"] != clientId || form["client_secret"] != clientSecret)
                return Results.Json(new { error = "invalid_client" }, statusCode: 401);
            string refreshToken = null;
            if (form["grant_type"] == "authorization_code")
            {
                if (!codes.TryRemove(form["code"].ToString(), out var redirectUri) || redirectUri != form["redirect_uri"])
                    return Results.Json(new { error = "invalid_grant" }, statusCode: 400);
                refreshToken = NewToken();
                refreshTokens[refreshToken] = true;
            }
            else if (form["grant_type"] != "refresh_token" || !refreshTokens.ContainsKey(form["refresh_token"].ToString()))
                return Results.Json(new { error = "invalid_grant" }, statusCode: 400);

            var accessToken = NewToken();
            accessTokens[accessToken] = true;
            return Results.Json(new { access_token = accessToken, expires_in = 3600, token_type = "Bearer", refresh_token = refreshToken });
        });

        app.MapGet("/calendar/v3/calendars/{calendarId}/events", (string calendarId, DateTimeOffset timeMin, DateTimeOffset timeMax, HttpRequest request) =>
        {
            var authorization = request.Headers.Authorization.ToString();
            if (!authorization.StartsWith("Bearer ") || !accessTokens.ContainsKey(authorization["Bearer ".Length..]))
                return Results.Json(new { error = "unauthenticated" }, statusCode: 401);
            var items = calendars.GetValueOrDefault(calendarId)?.Where(e => e.Start.Value < timeMax && e.End.Value > timeMin).OrderBy(e => e.Start.Value).ToArray();
            return Results.Json(new { kind = "calendar#events", items = items ?? Array.Empty<CalendarEvent>() });
        });

        // Adds an event, as a run or test does it.
        app.MapPost("/calendar/v3/calendars/{calendarId}/events", (string calendarId, CalendarEvent calendarEvent) =>
        {
            calendarEvent = calendarEvent with { Id = NewToken() };
            calendars.GetOrAdd(calendarId, _ => new ConcurrentQueue<CalendarEvent>()).Enqueue(calendarEvent);
            return Results.Json(calendarEvent);
        });

        return app;
    }
}
