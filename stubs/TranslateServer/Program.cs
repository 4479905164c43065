// Stand-in for the servers that DalsaTro.HttpQueryEngine calls: the translation service
// (fanyi.prideto.com/translate_a), the document-translation service (fanyi.prideto.com/doctrans/)
// with its debug server (doctrans-debug.example:50001/), its pay service and the resource server
// (resources.example). Callers reach it as their HTTP proxy; it routes their requests by path.
// Machine translation is not rebuilt: a sentence's translation is the sentence marked with the target
// language, and a generated document holds the uploaded bytes. The pay service always answers unpaid;
// the pay QR code and the result page are blank placeholders. Replies are compressed when the request accepts gzip.
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Net;
using System.Text.RegularExpressions;

namespace TranslateServer;

public static class Server
{
    public static void Main(string[] args) => Build(args).Run();

    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Services.AddResponseCompression();
        var app = builder.Build();
        app.UseResponseCompression();
        app.MapGet("/translate_a", (HttpRequest request) =>
        {
            string text = request.Query["i"], to = request.Query["to"];
            if (string.IsNullOrEmpty(text))
                return Results.Json(new { errorCode = "1" });
            var lines = text.ReplaceLineEndings("\n").Split('\n').Select(line =>
                Regex.Matches(line, @"\S[^.!?。！？]*[.!?。！？]*").Select(sentence => sentence.Value.TrimEnd())
                    .Select(sentence => new { src = sentence, tgt = $"[{to}] {sentence}" }));
            return Results.Json(new { errorCode = "0", translateResult = lines });
        });
        MapDocumentService(app.MapGroup("/doctrans"));
        MapDocumentService(app.MapGroup(""));
        app.MapGet("/update_res/OfficeAddIns/resultui.zip", () =>
        {
            var zip = new MemoryStream();
            using (var archive = new ZipArchive(zip, ZipArchiveMode.Create))
            using (var page = new StreamWriter(archive.CreateEntry("index.html").Open()))
                page.Write("<!DOCTYPE html><html><head><title>Result</title></head><body></body></html>");
            return Results.Bytes(zip.ToArray(), "application/zip");
        });
        return app;
    }

    // One document-translation server: the service under /doctrans/ and its debug server under / each keep their own documents.
    private static void MapDocumentService(RouteGroupBuilder server)
    {
        var documents = new ConcurrentDictionary<string, Document>();
        IResult WithDocument(string key, Func<Document, IResult> answer) =>
            key != null && documents.TryGetValue(key, out var document) ? answer(document) : Results.NotFound();

        server.MapPost("/doc/upload", async (HttpRequest request, string from, string to, string type, string filename) =>
        {
            var file = request.HasFormContentType ? (await request.ReadFormAsync()).Files["your_file"] : null;
            if (type is not ("doc" or "docx") || file == null)
                return Results.BadRequest();
            var content = new MemoryStream();
            await file.CopyToAsync(content);
            var key = Guid.NewGuid().ToString("N");
            documents[key] = new Document(filename, from, to, content.ToArray());
            return Results.Json(new { errorCode = "0", key });
        });
        server.MapGet("/doc/viewpage", (string doc, int page) => WithDocument(doc, document => Results.Content(
            $"<!DOCTYPE html><html><body><h1>{WebUtility.HtmlEncode(document.Name)}</h1>" +
            $"<p>Page {page}, {document.From} to {document.To}</p></body></html>", "text/html")));
        server.MapGet("/doc/gendoc", (string key) => WithDocument(key, document =>
        {
            document.Generated = document.Content;
            return Results.Json(new { errorCode = "0", key });
        }));
        server.MapGet("/progress", (string key) => WithDocument(key, document =>
            Results.Json(new { key, progress = document.Generated == null ? 0 : 100 })));
        server.MapGet("/doc/download", (string key) => WithDocument(key, document =>
            document.Generated == null ? Results.NotFound() : Results.Bytes(document.Generated, "application/octet-stream")));
        server.MapGet("/doc/paystatus/query", (string key) => WithDocument(key, document =>
            Results.Json(new { key, paid = false })));
        server.MapGet("/doc/pay", (string key) => WithDocument(key, document => Results.Bytes(BlankPng, "image/png")));
    }

    private static readonly byte[] BlankPng = Convert.FromBase64String(
        "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAAAAAA6fptVAAAACklEQVR4nGP4DwABAQEAsTj2FAAAAABJRU5ErkJggg==");

    private sealed record Document(string Name, string From, string To, byte[] Content)
    {
        public byte[] Generated { get; set; }
    }
}
