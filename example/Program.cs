// Translates text, or a Word document, as the add-in does: example TEXT|FILE.doc[x] FROM TO
using System.Text;
using DalsaTro;
using Newtonsoft.Json.Linq;

// Any argument count other than three prints the usage line and exits with code 2.
if (args.Length != 3)
{
    Console.Error.WriteLine("usage: example TEXT|FILE.doc[x] FROM TO");
    return 2;
}
var (input, from, to) = (args[0], args[1], args[2]);
using var engine = new HttpQueryEngine();
// An input that names no existing file is taken as the text itself and is translated in one
// synchronous call.
if (!File.Exists(input))
{
    Console.WriteLine(engine.GetTranslateResult(input, from, to));
    return 0;
}

string answer = engine.UploadDocumentForTranslate(Path.GetFileName(input), File.ReadAllBytes(input), from, to, true);
// An empty answer means the upload was refused, so the program exits with code 1 before parsing it
// as JSON.
if (answer.Length == 0)
{
    Console.Error.WriteLine($"The translation service refused {input}.");
    return 1;
}
string key = (string)JObject.Parse(answer)["key"];

// One WebClient does one thing at a time: each call waits for the answer of the one before.
TaskCompletionSource<string> completed = null;
// An error faults the current task so that the awaiting line rethrows it. For GetDocument, the
// second item of UserState is the output path, so the bytes are saved there and the path is
// printed in place of the text.
engine.DownloadDataCompleted += (sender, e) =>
{
    if (e.Error != null)
    {
        completed.SetException(e.Error);
        return;
    }
    var (type, value) = (Tuple<HttpQueryEngine.DownloadType, string>)e.UserState;
    string text = Encoding.UTF8.GetString(e.Result);
    if (type == HttpQueryEngine.DownloadType.GetDocument)
    {
        File.WriteAllBytes(value, e.Result);
        text = value;
    }
    Console.WriteLine($"{type}: {text}");
    completed.SetResult(text);
};
Task<string> Call(Action start)
{
    completed = new TaskCompletionSource<string>();
    start();
    return completed.Task;
}

await Call(() => engine.GenerateDocumentAsync(key));
// Polls every 500 ms until progress reaches 100.
while ((int)JObject.Parse(await Call(() => engine.QueryProgressAsync(key)))["progress"] < 100)
    await Task.Delay(500);
// With input "a.docx" and TO "fr", the output path is "a.fr.docx".
await Call(() => engine.ExportDocumentAsync(key, Path.ChangeExtension(input, to + Path.GetExtension(input))));
return 0;
