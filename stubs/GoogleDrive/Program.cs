// Stand-in for Google Drive (REST v3), for running bkpuloadgdrive where Google can't be reached.
// Only the calls that the program makes are served. Folders and files, with ids, names, mime types
// and parents, are kept in <Storage>/files.json, a file's bytes in <Storage>/<id>, and a resumable
// session's metadata and bytes so far in <Storage>/<session>.json and <Storage>/<session>.part.
// A completed session's file takes the session's id.
using System.Text.Json;
using System.Text.RegularExpressions;

var builder = WebApplication.CreateBuilder(args);
builder.Services.AddRequestDecompression();
var app = builder.Build();
app.UseRequestDecompression();
var config = app.Configuration;
string storage = Path.GetFullPath(config["Storage"]);
Directory.CreateDirectory(storage);
string StoragePath(string name) => Path.Combine(storage, name);
string token = JsonDocument.Parse(File.ReadAllText(config["TokenFile"])).RootElement.GetProperty("access_token").GetString();
var files = File.Exists(StoragePath("files.json"))
    ? JsonSerializer.Deserialize<List<DriveFile>>(File.ReadAllText(StoragePath("files.json")), JsonSerializerOptions.Web)
    : new List<DriveFile>();
void Save() => File.WriteAllText(StoragePath("files.json"), JsonSerializer.Serialize(files, JsonSerializerOptions.Web));
DriveFile Find(string id) => files.FirstOrDefault(f => f.Id == id);
IResult Error(int code, string message) => Results.Json(new { error = new { code, message } }, statusCode: code);
IResult NoParent(List<string> parents) =>
    parents.FirstOrDefault(p => Find(p) == null) is string missing ? Error(404, "File not found: " + missing) : null;

app.Use(async (context, next) =>
{
    Console.WriteLine($"{context.Request.Method} {context.Request.Path}{context.Request.QueryString} {context.Request.Headers.ContentRange}");
    if (context.Request.Headers.Authorization != "Bearer " + token)
        await Error(401, "Invalid Credentials").ExecuteAsync(context);
    else
        await next();
});

app.MapGet("/drive/v3/about", () => Results.Json(new
{
    user = new { displayName = config["DisplayName"], emailAddress = config["EmailAddress"], photoLink = config["PhotoLink"] },
    storageQuota = new
    {
        limit = config["Limit"],
        usage = files.Where(f => File.Exists(StoragePath(f.Id))).Sum(f => new FileInfo(StoragePath(f.Id)).Length).ToString()
    }
}));

app.MapGet("/drive/v3/files", (string q) =>
{
    var tests = new List<Func<DriveFile, bool>>();
    // Only clauses joined by " and " are understood, and only name or mimeType equality, name
    // contains, 'x' in parents and trashed = false. That last clause is accepted but never
    // filters. Drive's query language also has or, not and other fields, which get a 400 here.
    foreach (var clause in (q ?? "").Split(" and ", StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
    {
        Match m;
        if ((m = Regex.Match(clause, @"^(mimeType|name)\s*=\s*'(.*)'$")).Success)
        {
            string field = m.Groups[1].Value, value = m.Groups[2].Value;
            tests.Add(f => (field == "name" ? f.Name : f.MimeType) == value);
        }
        else if ((m = Regex.Match(clause, @"^name contains '(.*)'$")).Success)
            tests.Add(f => f.Name.Contains(m.Groups[1].Value));
        else if ((m = Regex.Match(clause, @"^'(.*)' in parents$")).Success)
            tests.Add(f => f.Parents.Contains(m.Groups[1].Value));
        else if (!Regex.IsMatch(clause, @"^trashed\s*=\s*false$"))
            return Error(400, "Invalid Value: " + clause);
    }
    // All matches come back in one response without a nextPageToken, whereas Drive pages its
    // results.
    return Results.Json(new { files = files.Where(f => tests.All(test => test(f))) });
});

app.MapPost("/drive/v3/files", (DriveFile body) =>
{
    if (NoParent(body.Parents) is IResult error) return error;
    body.Id = Guid.NewGuid().ToString("N");
    files.Add(body);
    Save();
    return Results.Json(body);
});

app.MapPatch("/drive/v3/files/{id}", (string id, string addParents, string removeParents) =>
{
    var file = Find(id);
    var add = (addParents ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries).ToList();
    if (file == null) return Error(404, "File not found: " + id);
    if (NoParent(add) is IResult error) return error;
    file.Parents.RemoveAll(p => (removeParents ?? "").Split(',').Contains(p));
    file.Parents.AddRange(add);
    Save();
    return Results.Json(file);
});

app.MapDelete("/drive/v3/files/{id}", (string id) =>
{
    var file = Find(id);
    if (file == null) return Error(404, "File not found: " + id);
    Delete(file);
    Save();
    return Results.NoContent();
});

void Delete(DriveFile file)
{
    foreach (var child in files.Where(f => f.Parents.Contains(file.Id)).ToList())
        Delete(child);
    files.Remove(file);
    File.Delete(StoragePath(file.Id));
}

app.MapPost("/upload/drive/v3/files", (HttpContext context, string uploadType, DriveFile body) =>
{
    // Drive also takes simple and multipart uploads on this path; this stub serves only resumable
    // ones and answers the rest with 400.
    if (uploadType != "resumable") return Error(400, "Only resumable uploads are served");
    if (NoParent(body.Parents) is IResult error) return error;
    string session = Guid.NewGuid().ToString("N");
    File.WriteAllText(StoragePath(session + ".json"), JsonSerializer.Serialize(body, JsonSerializerOptions.Web));
    context.Response.Headers.Location = $"{context.Request.Scheme}://{context.Request.Host}/upload/drive/v3/files?uploadType=resumable&upload_id={session}";
    return Results.Ok();
});

app.MapPut("/upload/drive/v3/files", async (HttpContext context, string upload_id) =>
{
    string range = context.Request.Headers.ContentRange;
    if (Find(upload_id) is DriveFile done) return Results.Json(done);
    string part = StoragePath(upload_id + ".part");
    if (!File.Exists(StoragePath(upload_id + ".json"))) return Error(404, "No upload session " + upload_id);
    var m = Regex.Match(range ?? "", @"^bytes (?:(\d+)-(\d+)|\*)/(\d+)$");
    if (!m.Success) return Error(400, "Bad Content-Range: " + range);
    long have = File.Exists(part) ? new FileInfo(part).Length : 0;
    if (m.Groups[1].Success)
    {
        long from = long.Parse(m.Groups[1].Value);
        if (from > have) return Error(400, $"Content-Range starts at {from}, {have} bytes are stored");
        using (var stream = new FileStream(part, FileMode.OpenOrCreate))
        {
            stream.SetLength(from);
            stream.Position = from;
            await context.Request.Body.CopyToAsync(stream);
            have = stream.Length;
        }
    }
    if (have == long.Parse(m.Groups[3].Value))
    {
        var file = JsonSerializer.Deserialize<DriveFile>(File.ReadAllText(StoragePath(upload_id + ".json")), JsonSerializerOptions.Web);
        file.Id = upload_id;
        File.Move(part, StoragePath(upload_id));
        File.Delete(StoragePath(upload_id + ".json"));
        files.Add(file);
        Save();
        return Results.Json(file);
    }
    if (have > 0) context.Response.Headers["Range"] = $"bytes=0-{have - 1}";
    return Results.StatusCode(308);
});

app.Run();

class DriveFile
{
    public string Id { get; set; }
    public string Name { get; set; }
    public string MimeType { get; set; }
    public List<string> Parents { get; set; } = new List<string>();
}
