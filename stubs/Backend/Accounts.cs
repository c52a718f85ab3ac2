// Stand-in for the vendor's accounts server (accounts.example, see Program.cs): users, sign-in tokens and
// favourites, kept in memory and in users.json under the data folder. No user has a licence date, the
// licence server refuses every serial key, and store receipts are never verified.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Backend;

public record Favorite(long Id, long Time, string TextFrom, string TextTo, string LanguageFrom, string LanguageTo);

public class User
{
    public long Id { get; set; }
    public string Uid { get; set; }
    public string Email { get; set; }
    public string Username { get; set; }
    public string PasswordHash { get; set; }
    public List<string> Tokens { get; set; } = [];
    public List<Favorite> Favorites { get; set; } = [];
}

public static class Accounts
{
    public static void MapAccounts(this WebApplication app, string dataDir)
    {
        var file = Path.Combine(dataDir, "users.json");
        var users = File.Exists(file) ? JsonSerializer.Deserialize<List<User>>(File.ReadAllText(file)) : [];
        long nextFavorite = users.SelectMany(u => u.Favorites).Select(f => f.Id).DefaultIfEmpty().Max();

        // Every answer is built under the lock and saves the users when asked.
        IResult Locked(Func<IResult> answer, bool save = false)
        {
            lock (users)
            {
                var result = answer();
                if (save) File.WriteAllText(file, JsonSerializer.Serialize(users));
                return result;
            }
        }
        string Hash(string password) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(password ?? "")));
        string NewToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
        object Public(User u) => new { id = u.Id, uid = u.Uid, email = u.Email, windowsDesktop = (long?)null };
        IResult Answer(object data = null, string code = null, string message = null) =>
            Results.Json(new { statusCode = code == null ? 200 : 400, data, errorCode = code, errorMessage = message });
        IResult SignedIn(User u)
        {
            var token = NewToken();
            u.Tokens.Add(token);
            return Answer(new { bearerToken = token, user = Public(u) });
        }
        // Calls that need a user answer 401 without a known "bearer <token>".
        IResult WithUser(HttpRequest r, Func<User, IResult> answer, bool save = false) => Locked(() =>
        {
            var auth = r.Headers.Authorization.ToString();
            var user = auth.StartsWith("bearer ", StringComparison.OrdinalIgnoreCase) ? users.FirstOrDefault(u => u.Tokens.Contains(auth[7..].Trim())) : null;
            return user == null ? Results.Json(new { statusCode = 401, err = "Unauthorized" }, statusCode: 401) : answer(user);
        }, save);

        app.MapPost("/v2/api/auth/registration", async (HttpRequest r) =>
        {
            var f = await Api.Form(r);
            string email = f["email"].ToString().Trim(), password = f["password"];
            return Locked(() =>
            {
                if (!email.Contains('@') || password.Length == 0) return Answer(null, "REGISTRATION__VALIDATION", "An e-mail address and a password are required");
                // The code alone, with no message: the program offers to send the password then.
                if (users.Any(u => u.Email.Equals(email, StringComparison.OrdinalIgnoreCase)))
                    return Answer(null, "REGISTRATION__EMAIL_ALREADY_TAKEN");
                var user = new User { Id = users.Count + 1, Uid = Guid.NewGuid().ToString(), Email = email, Username = f["username"], PasswordHash = Hash(password) };
                users.Add(user);
                return SignedIn(user);
            }, true);
        });
        app.MapPost("/v2/api/auth/login", async (HttpRequest r) =>
        {
            var f = await Api.Form(r);
            return Locked(() =>
            {
                var user = users.FirstOrDefault(u => u.Email.Equals(f["email"].ToString().Trim(), StringComparison.OrdinalIgnoreCase) && u.PasswordHash == Hash(f["password"]));
                return user == null ? Answer(null, "LOGIN__WRONG_CREDENTIALS", "Wrong e-mail or password") : SignedIn(user);
            }, true);
        });
        app.MapPost("/v2/api/auth/password/forgot", async (HttpRequest r) =>
        {
            var f = await Api.Form(r);
            bool known;
            lock (users) known = users.Any(u => u.Email.Equals(f["email"], StringComparison.OrdinalIgnoreCase));
            if (known) Received.Record("passwordForgot", new { email = f["email"].ToString() });
            return known ? Answer() : Answer(null, "USER__NOT_FOUND", "No user has this e-mail address");
        });
        app.MapPost("/v2/api/auth/logout", (HttpRequest r) => WithUser(r, u =>
        {
            u.Tokens.Remove(r.Headers.Authorization.ToString()[7..].Trim());
            return Answer();
        }, true));
        app.MapGet("/v2/api/user", (HttpRequest r) => WithUser(r, u => Answer(Public(u))));
        app.MapPost("/v2/api/auth/getGuestToken", () => Answer(new { bearerToken = NewToken(), user = (object)null }));
        app.MapPost("/v2/api/serial/check", async (HttpRequest r) =>
        {
            var f = await Api.Form(r);
            Received.Record("serialCheck", new { serialKey = f["serialKey"].ToString(), userId = f["userId"].ToString(), uuid = f["uuid"].ToString() });
            return Answer(null, "SERIAL__NOT_VALID", "The licence server knows no such serial key");
        });
        app.MapPost("/v2/api/purchases/verifyWindowsReceipt", async (HttpRequest r) =>
        {
            Received.Record("store", Api.Fields(await Api.Form(r)));
            return Results.Text("");
        });

        app.MapPost("/v2/api/user/favorite", async (HttpRequest r) =>
        {
            var f = await Api.Form(r);
            return WithUser(r, u =>
            {
                var fav = new Favorite(++nextFavorite, long.TryParse(f["time"], out var t) ? t : DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                    f["textFrom"], f["textTo"], f["languageFrom"], f["languageTo"]);
                u.Favorites.Add(fav);
                return Answer(new { id = fav.Id });
            }, true);
        });
        app.MapDelete("/v2/api/user/favorite/{id:long}", (long id, HttpRequest r) => WithUser(r, u =>
            u.Favorites.RemoveAll(x => x.Id == id) > 0 ? Answer(new { result = "OPERATION__DONE" }) : Results.Json(new { err = $"No favourite {id}" }, statusCode: 404), true));
        app.MapGet("/v2/api/user/favorites", (HttpRequest r, int? limit, long? time) => WithUser(r, u =>
            Answer(new { favorites = u.Favorites.Where(x => x.Time >= (time ?? 0)).OrderBy(x => x.Time).Take(limit ?? 1000) })));
    }
}
