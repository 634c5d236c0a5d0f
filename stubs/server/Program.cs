// Stand-in for the launcher's two servers, which these machines lack: the distribution host
// (a static file host for manifest.json, launcher_update.json and the files, with Range
// support) and the diagnostics endpoint (POST /api/crashes.php). Listens on 127.0.0.1 only.
// Usage: dotnet run --project stubs/server -- DIST_FOLDER TOKEN [PORT]

using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.FileProviders;

if (args.Length is < 2 or > 3)
{
    Console.WriteLine("usage: Server DIST_FOLDER TOKEN [PORT]");
    return 1;
}

string dist = Path.GetFullPath(args[0]);
string token = args[1];
string port = args.Length == 3 ? args[2] : "8085";

// Each upload is kept in a folder of its own, named by its report id.
string uploads = Path.Combine(AppContext.BaseDirectory, "uploads");
Directory.CreateDirectory(uploads);
int lastReportId = Directory.GetDirectories(uploads).Length;
var firstReportOf = new Dictionary<string, int>();

var builder = WebApplication.CreateBuilder();
builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
builder.Logging.SetMinimumLevel(LogLevel.Warning);
WebApplication app = builder.Build();

app.UseStaticFiles(new StaticFileOptions
{
    FileProvider = new PhysicalFileProvider(dist),
    ServeUnknownFileTypes = true,
    DefaultContentType = "application/octet-stream",
});

app.MapPost("/api/crashes.php", async (HttpRequest request) =>
{
    if (request.Headers["X-Diag-Token"] != token)
        return Results.StatusCode(StatusCodes.Status403Forbidden);
    if (!request.HasFormContentType)
        return Results.BadRequest("a multipart form is expected");
    IFormCollection form = await request.ReadFormAsync();
    IFormFile? file = form.Files["file"];
    if (file == null)
        return Results.BadRequest("no file");

    using var content = new MemoryStream();
    await file.CopyToAsync(content);
    byte[] bytes = content.ToArray();
    string clusterHash = ClusterHash(form["crash_type"].ToString(), Encoding.UTF8.GetString(bytes));

    // The same content again is a duplicate of the first report that had it.
    int reportId;
    lock (firstReportOf)
    {
        string contentHash = Convert.ToHexStringLower(SHA256.HashData(bytes));
        if (firstReportOf.TryGetValue(contentHash, out int first))
            return Results.Json(new { duplicate = true, report_id = first, cluster_hash = clusterHash });
        reportId = ++lastReportId;
        firstReportOf[contentHash] = reportId;
    }

    string folder = Path.Combine(uploads, reportId.ToString());
    Directory.CreateDirectory(folder);
    string name = Path.GetFileName(file.FileName);
    await File.WriteAllBytesAsync(Path.Combine(folder, name.Length > 0 ? name : "report"), bytes);
    await File.WriteAllLinesAsync(Path.Combine(folder, "fields.txt"),
        form.Select(field => $"{field.Key}={field.Value}"));
    Console.WriteLine($"report {reportId}: {name} ({form["crash_type"]}) kept in {folder}");
    return Results.Json(new { duplicate = false, report_id = reportId, cluster_hash = clusterHash });
});

Console.WriteLine($"serving {dist} on http://127.0.0.1:{port}/, uploads kept in {uploads}");
app.Run();
return 0;

// SHA-256 over the crash type, the report's Type: line and its stack lines, so reports of one
// cause share a cluster whatever their times and machines.
static string ClusterHash(string crashType, string report)
{
    var lines = new List<string> { crashType };
    bool inStack = false;
    foreach (string raw in report.Split('\n'))
    {
        string line = raw.TrimEnd('\r');
        if (line.StartsWith("Type:"))
            lines.Add(line);
        else if (line == "StackTrace:")
            inStack = true;
        else if (inStack && line.Trim().Length == 0)
            inStack = false;
        else if (inStack)
            lines.Add(line.Trim());
    }
    return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(string.Join("\n", lines))));
}
