// A stand-in for the chat platform's HTTP API, so that the site and the tests run on this machine.
// It issues access tokens for the one app id and secret it is given, and page tickets for the
// tokens it issued: one ticket at a time, the same until it expires.
// Usage: dotnet WXApiStub.dll PORT APPID SECRET (listens on 127.0.0.1:PORT).
using System.Collections.Concurrent;
using System.Security.Cryptography;

var tokens = new ConcurrentDictionary<string, DateTime>();
var ticket = (value: "", expiry: DateTime.MinValue);
var app = WebApplication.Create();
app.Urls.Add("http://127.0.0.1:" + args[0]);
string NewSecretValue() => Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
IResult Error(int errcode, string errmsg) => Results.Json(new { errcode, errmsg });

app.MapPost("/cgi-bin/token", async (HttpRequest request) =>
{
    var form = await request.ReadFormAsync();
    if (form["grant_type"] != "client_credential") return Error(40002, "invalid grant_type");
    if (form["appid"] != args[1]) return Error(40013, "invalid appid");
    if (form["secret"] != args[2]) return Error(40125, "invalid appsecret");
    var token = NewSecretValue();
    tokens[token] = DateTime.UtcNow.AddSeconds(7200);
    return Results.Json(new { access_token = token, expires_in = 7200 });
});

app.MapPost("/cgi-bin/ticket/getticket", async (HttpRequest request) =>
{
    var form = await request.ReadFormAsync();
    if (!tokens.TryGetValue(form["access_token"].ToString(), out var expiry) || expiry < DateTime.UtcNow)
        return Error(40001, "invalid credential, access_token is invalid or not latest");
    if (form["type"] != "jsapi") return Error(40097, "invalid args");
    lock (tokens)
    {
        if (ticket.expiry < DateTime.UtcNow) ticket = (NewSecretValue(), DateTime.UtcNow.AddSeconds(7200));
        return Results.Json(new { errcode = 0, errmsg = "ok", ticket = ticket.value, expires_in = (int)(ticket.expiry - DateTime.UtcNow).TotalSeconds });
    }
});

app.Run();
