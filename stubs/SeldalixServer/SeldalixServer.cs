// Stand-in for the Seldalix upload service, which cannot be had here. It serves the routes that
// Seldalix.API calls, for the users in users.json beside it; tokens, counts and uploaded files are
// kept in memory and are gone when it stops.
//   dotnet run --project stubs/SeldalixServer -- --urls http://127.0.0.1:5080
// Tests start it in-process through Create, on a free loopback port.
using System.Text.Json.Nodes;

public class SeldalixServer
{
    private class Account
    {
        public string Username;
        public string Password;
        public bool Activated;
        public JsonObject User;
    }

    private class StoredFile
    {
        public string Id;
        public Account Owner;
        public string Name;
        public string Type;
        public DateTime Added;
        public byte[] Data;
        public int Downloads;
        public bool Trashed;
    }

    public static void Main(string[] args)
    {
        Create(args).Run();
    }

    public static WebApplication Create(string[] args)
    {
        var accounts = new List<Account>();
        foreach (JsonNode node in JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "users.json"))).AsArray())
        {
            accounts.Add(new Account
            {
                Username = (string)node["username"],
                Password = (string)node["password"],
                Activated = (bool)node["activated"],
                User = node["user"].AsObject()
            });
        }
        var tokens = new Dictionary<string, Account>();
        var files = new List<StoredFile>();
        var sync = new object();

        var app = WebApplication.CreateBuilder(args).Build();

        IResult Error(int code, string message)
        {
            return Results.Json(new { error = new { message, code } }, statusCode: code);
        }

        Account SignedIn(HttpRequest request)
        {
            tokens.TryGetValue(request.Headers.Authorization.ToString(), out Account account);
            return account;
        }

        string NewToken(Account account)
        {
            string token = Guid.NewGuid().ToString("N");
            tokens[token] = account;
            return token;
        }

        int UploadsToday(Account account)
        {
            return files.Count(f => f.Owner == account && f.Added.Date == DateTime.UtcNow.Date);
        }

        object FileJson(HttpRequest request, StoredFile file)
        {
            return new
            {
                id = file.Id,
                name = file.Name,
                href = $"{request.Scheme}://{request.Host}/f/{file.Id}",
                type = file.Type,
                added = file.Added,
                size = file.Data.Length,
                downloads = file.Downloads
            };
        }

        const string SignInAgain = "Your session has expired, please sign in again.";

        app.MapPost("/token", (JsonObject body) =>
        {
            lock (sync)
            {
                Account account = accounts.FirstOrDefault(a => a.Username == (string)body["username"] && a.Password == (string)body["password"]);
                if (account == null) return Error(401, "The username or password is incorrect.");
                return Results.Json(new { token = NewToken(account) });
            }
        });

        app.MapGet("/user", (HttpRequest request) =>
        {
            lock (sync)
            {
                Account account = SignedIn(request);
                if (account == null) return Error(401, SignInAgain);
                JsonObject user = account.User.DeepClone().AsObject();
                user["uploads_today"] = UploadsToday(account);
                user["file_count"] = files.Count(f => f.Owner == account && !f.Trashed);
                return Results.Json(user);
            }
        });

        app.MapPost("/user/token", (HttpRequest request) =>
        {
            lock (sync)
            {
                Account account = SignedIn(request);
                if (account == null) return Error(401, SignInAgain);
                return Results.Json(new { token = NewToken(account) });
            }
        });

        // all and status are accepted and change nothing here.
        app.MapGet("/files", (HttpRequest request, int? page, int? perpage, DateTimeOffset? before, bool? trashed) =>
        {
            lock (sync)
            {
                Account account = SignedIn(request);
                if (account == null) return Error(401, SignInAgain);
                int count = perpage ?? 20;
                IEnumerable<StoredFile> list = files.AsEnumerable().Reverse()
                    .Where(f => f.Owner == account && f.Trashed == (trashed ?? false))
                    .Where(f => before == null || f.Added < before.Value.UtcDateTime)
                    .Skip((Math.Max(page ?? 1, 1) - 1) * count)
                    .Take(count);
                return Results.Json(list.Select(f => FileJson(request, f)).ToList());
            }
        });

        app.MapDelete("/files/{id}", (HttpRequest request, string id) =>
        {
            lock (sync)
            {
                Account account = SignedIn(request);
                if (account == null) return Error(401, SignInAgain);
                StoredFile file = files.FirstOrDefault(f => f.Id == id && f.Owner == account && !f.Trashed);
                if (file == null) return Error(404, "The file does not exist or has been deleted already.");
                file.Trashed = true;
                return Results.Json(new { });
            }
        });

        app.MapPost("/files", async (HttpRequest request) =>
        {
            Account account;
            lock (sync) account = SignedIn(request);
            if (account == null) return Error(401, SignInAgain);
            if (!account.Activated) return Error(403, "Your account has not been activated.");
            IFormFile upload = request.HasFormContentType ? (await request.ReadFormAsync()).Files["file"] : null;
            if (upload == null) return Error(400, "No file was sent in the field 'file'.");
            if (upload.Length > (long)account.User["max_filesize"]) return Error(413, "The file is bigger than your upload limit.");
            var data = new MemoryStream();
            await upload.CopyToAsync(data);
            lock (sync)
            {
                int? allowance = (int?)account.User["daily_upload_allowance"];
                if (allowance != null && UploadsToday(account) >= allowance) return Error(429, "You have reached your daily upload limit.");
                var file = new StoredFile
                {
                    Id = Guid.NewGuid().ToString("N").Substring(0, 10),
                    Owner = account,
                    Name = upload.FileName,
                    Type = upload.ContentType,
                    Added = DateTime.UtcNow,
                    Data = data.ToArray()
                };
                files.Add(file);
                return Results.Json(FileJson(request, file));
            }
        });

        app.MapGet("/f/{id}", (string id) =>
        {
            lock (sync)
            {
                StoredFile file = files.FirstOrDefault(f => f.Id == id && !f.Trashed);
                if (file == null) return Error(404, "The file does not exist or has been deleted already.");
                file.Downloads++;
                return Results.File(file.Data, file.Type, file.Name);
            }
        });

        return app;
    }
}
