/*
 * These tests drive HttpQueryEngine against a local server that the fixture starts on a loopback
 * port and installs as the default web proxy. Synchronous methods are checked on their return
 * values. Asynchronous methods report through DownloadDataCompleted or UploadDataCompleted, and
 * the Download helper turns one such event into an awaitable task. Document tests first call
 * Upload to get a key and pass it to every later call. They also check UserState, a Tuple of a
 * DownloadType and a string, which tells the handler what each completion was.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Newtonsoft.Json.Linq;
using Xunit;
using DownloadType = DalsaTro.HttpQueryEngine.DownloadType;

namespace DalsaTro.Tests
{
    // Starts the stand-in for the servers on a loopback port and makes it the HTTP proxy of every request.
    public sealed class ServerFixture : IAsyncLifetime
    {
        private WebApplication m_server;

        public async Task InitializeAsync()
        {
            // Port 0 lets the system choose a free port. The real address is only known after
            // StartAsync, which is why Urls is read after it.
            m_server = TranslateServer.Server.Build(new[] { "--urls", "http://127.0.0.1:0" });
            await m_server.StartAsync();
            // DefaultWebProxy is process-wide, so every test in the class goes through this one
            // server.
            WebRequest.DefaultWebProxy = new WebProxy(m_server.Urls.Single());
        }

        public Task DisposeAsync() => m_server.DisposeAsync().AsTask();
    }

    public class HttpQueryEngineTests : IClassFixture<ServerFixture>
    {
        /// <summary>
        /// The content is arbitrary. The server keeps it unchanged, so the export test can compare
        /// the round trip byte for byte.
        /// </summary>
        private static readonly byte[] s_document = Encoding.UTF8.GetBytes("the bytes of a Word document");

        private static string Upload(HttpQueryEngine engine, string strFileName)
        {
            // Uses the synchronous upload with true and returns the "key" field of its JSON
            // answer, which later calls identify the document by.
            return (string)JObject.Parse(engine.UploadDocumentForTranslate(strFileName, s_document, "en", "zh-CHS", true))["key"];
        }

        // Starts one asynchronous call and awaits the DownloadDataCompleted event that it brings.
        private static Task<DownloadDataCompletedEventArgs> Download(HttpQueryEngine engine, Action start)
        {
            // Running continuations asynchronously keeps the awaiting test code from running
            // inside the engine's event callback.
            var completed = new TaskCompletionSource<DownloadDataCompletedEventArgs>(TaskCreationOptions.RunContinuationsAsynchronously);
            DownloadDataCompletedEventHandler handler = null;
            handler = (sender, e) =>
            {
                // The handler unsubscribes before completing. Otherwise a later call on the same
                // engine would reach this handler again, and SetResult on a finished source
                // throws.
                engine.DownloadDataCompleted -= handler;
                completed.SetResult(e);
            };
            // The handler is attached before the call starts, so a completion that arrives quickly
            // is not missed.
            engine.DownloadDataCompleted += handler;
            start();
            return completed.Task;
        }

        private static async Task<int> Progress(HttpQueryEngine engine, string strKey)
        {
            var e = await Download(engine, () => engine.QueryProgressAsync(strKey));
            // QueryProgress completions carry an empty string as the second item of UserState.
            Assert.Equal(Tuple.Create(DownloadType.QueryProgress, ""), e.UserState);
            return (int)JObject.Parse(Encoding.UTF8.GetString(e.Result))["progress"];
        }

        [Fact]
        public void TranslateGivesTheSentencesOfEachLine()
        {
            var result = new HttpQueryEngine().Translate("Hello world. Nice day.\nGood! Bye", "en", "zh-CHS");

            // Each input line gives its own list, split after sentence-ending punctuation. The
            // trailing "Bye" has no punctuation and still counts as a sentence.
            Assert.Equal(new[]
            {
                new List<string> { "[zh-CHS] Hello world.", "[zh-CHS] Nice day." },
                new List<string> { "[zh-CHS] Good!", "[zh-CHS] Bye" }
            }, result);
        }

        [Fact]
        public void GetTranslateResultJoinsAllSentences()
        {
            // All sentences of all lines are joined with no separator, and the line break is
            // dropped.
            Assert.Equal("[fr] Hello world.[fr] Nice day.[fr] Good!",
                new HttpQueryEngine().GetTranslateResult("Hello world. Nice day.\nGood!", "en", "fr"));
        }

        [Fact]
        public void ServerErrorCodeGivesEmptyResults()
        {
            var engine = new HttpQueryEngine();

            // Empty text makes the server answer with an error code. Translate then gives no lines
            // and GetTranslateResult gives an empty string.
            Assert.Empty(engine.Translate("", "en", "zh-CHS"));
            Assert.Equal("", engine.GetTranslateResult("", "en", "zh-CHS"));
        }

        [Fact]
        public void UploadDocumentForTranslateAnswersAKey()
        {
            Assert.NotEmpty(Upload(new HttpQueryEngine(), "report.docx"));
        }

        [Fact]
        public void RefusedUploadAnswersEmpty()
        {
            // A refused upload gives an empty string rather than an exception.
            Assert.Equal("", new HttpQueryEngine().UploadDocumentForTranslate("notes.txt", s_document, "en", "zh-CHS", false));
        }

        [Fact]
        public async Task UploadDocumentForTranslateAsyncBringsAKey()
        {
            var engine = new HttpQueryEngine();
            var completed = new TaskCompletionSource<UploadDataCompletedEventArgs>(TaskCreationOptions.RunContinuationsAsynchronously);
            // The asynchronous upload completes through UploadDataCompleted, not
            // DownloadDataCompleted, so the Download helper cannot be used here.
            engine.UploadDataCompleted += (sender, e) => completed.SetResult(e);

            engine.UploadDocumentForTranslateAsync("report.doc", s_document, "en", "zh-CHS", false);

            var answer = JObject.Parse(Encoding.UTF8.GetString((await completed.Task).Result));
            Assert.NotEmpty((string)answer["key"]);
        }

        [Fact]
        public async Task GetPageAsyncBringsThePage()
        {
            var engine = new HttpQueryEngine();
            string key = Upload(engine, "report.docx");

            var e = await Download(engine, () => engine.GetPageAsync(key, 3));

            // For GetPage, UserState carries the page number as text.
            Assert.Equal(Tuple.Create(DownloadType.GetPage, "3"), e.UserState);
            string page = Encoding.UTF8.GetString(e.Result);
            Assert.Contains("report.docx", page);
            Assert.Contains("Page 3, en to zh-CHS", page);
        }

        [Fact]
        public async Task GenerateDocumentAsyncCompletesTheProgress()
        {
            var engine = new HttpQueryEngine();
            string key = Upload(engine, "report.docx");
            // Progress is 0 right after upload and becomes 100 only once GenerateDocumentAsync has
            // completed.
            Assert.Equal(0, await Progress(engine, key));

            var e = await Download(engine, () => engine.GenerateDocumentAsync(key));

            Assert.Null(e.Error);
            Assert.Equal(Tuple.Create(DownloadType.GenerateDocument, ""), e.UserState);
            Assert.Equal(100, await Progress(engine, key));
        }

        [Fact]
        public async Task ExportDocumentAsyncBringsTheDocument()
        {
            var engine = new HttpQueryEngine();
            string key = Upload(engine, "report.docx");
            // Export needs a generated document, so generation is awaited first.
            await Download(engine, () => engine.GenerateDocumentAsync(key));

            var e = await Download(engine, () => engine.ExportDocumentAsync(key, "report.zh-CHS.docx"));

            Assert.Equal(Tuple.Create(DownloadType.GetDocument, "report.zh-CHS.docx"), e.UserState);
            // The exported bytes equal the uploaded ones.
            Assert.Equal(s_document, e.Result);
        }

        [Fact]
        public async Task PayStatusIsUnpaidAndTheQRCodeIsAPng()
        {
            var engine = new HttpQueryEngine();
            string key = Upload(engine, "report.docx");

            var status = await Download(engine, () => engine.GetPayStatusAsync(key));
            var qrCode = await Download(engine, () => engine.GetPayQRCodeAsync(key, "imei"));

            Assert.Equal(Tuple.Create(DownloadType.GetPayStatus, ""), status.UserState);
            Assert.False((bool)JObject.Parse(Encoding.UTF8.GetString(status.Result))["paid"]);
            Assert.Equal(Tuple.Create(DownloadType.GetQRCode, ""), qrCode.UserState);
            // Only the leading signature bytes are checked, not the whole image.
            Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, qrCode.Result.Take(4));
        }

        [Fact]
        public async Task UpdateWebFrontAsyncBringsTheResultPageArchive()
        {
            var engine = new HttpQueryEngine();

            var e = await Download(engine, () => engine.UpdateWebFrontAsync("1.2.3"));

            // The version argument becomes a folder name in the expected target path, which
            // travels in UserState.
            string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Galsadex", "OfficeAddIns", "1.2.3", "resultui.zip");
            Assert.Equal(Tuple.Create(DownloadType.UpdateResource, path), e.UserState);
            // The answer must be a zip archive that holds index.html.
            Assert.NotNull(new ZipArchive(new MemoryStream(e.Result)).GetEntry("index.html"));
        }

        [Fact]
        public async Task DebugSendsTheDocumentJobsToTheDebugServer()
        {
            // With Debug set, document jobs go to the debug server, which keeps its own documents.
            // A key uploaded there is unknown to the service, so the plain engine's request fails
            // with a 404 that arrives as a WebException in e.Error.
            var debug = new HttpQueryEngine { Debug = true };
            var service = new HttpQueryEngine();
            string key = Upload(debug, "report.docx");

            var fromDebug = await Download(debug, () => debug.GetPageAsync(key, 1));
            var fromService = await Download(service, () => service.GetPageAsync(key, 1));

            Assert.Contains("report.docx", Encoding.UTF8.GetString(fromDebug.Result));
            var response = (HttpWebResponse)Assert.IsType<WebException>(fromService.Error).Response;
            Assert.Equal(HttpStatusCode.NotFound, response.StatusCode);
        }

        [Fact]
        public void EmptyKeySendsNothing()
        {
            var engine = new HttpQueryEngine();
            // Each call with an empty key returns without starting a request, so IsBusy stays
            // false and no completion event is awaited.
            engine.GetPageAsync("", 1);
            engine.ExportDocumentAsync("", "report.docx");
            engine.GetPayStatusAsync("");
            engine.GetPayQRCodeAsync("", "imei");
            engine.GenerateDocumentAsync("");
            engine.QueryProgressAsync("");

            Assert.False(engine.IsBusy);
        }
    }
}
