/*
 * Runs the business layer inside a real web host that xUnit tests share through the "app"
 * collection. InitializeAsync picks two free ports, launches local S3 and SMTP server processes
 * and waits until both accept connections. It then passes settings pointing at them to
 * AddBusinessLayer, creates the SQLite schema and starts the host; DisposeAsync stops the host
 * before killing the processes. Tests reach services through NewScope or Call, each in its own DI
 * scope, and check side effects through StoredPdfPages, which fetches stored objects over HTTP,
 * and WaitForMail, which polls the SMTP output that Start captures. MakePdf and PdfPageText write
 * and read PDFs with iTextSharp.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IdentityModel.Tokens.Jwt;
using System.Net;
using System.Net.Sockets;
using System.Text;
using BusinessLayer.Services.AuthServices;
using DataLayer.Utils;
using DataLayer.Utils.ObjectStorage;
using DataLayer.Utils.TokenClaims;
using EzPrms.Configurations;
using EzPrms.Models;
using EzPrms.Models.PrmsPrmsDbContext;
using iTextSharp.text;
using iTextSharp.text.pdf;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.IdentityModel.Tokens;
using Xunit;

namespace BusinessLayer.Tests
{
    // Starts moto's S3 server and aiosmtpd on free loopback ports, builds the library through
    // AddBusinessLayer with settings pointing at them and at a fresh SQLite file, and stops them.
    public class AppFixture : IAsyncLifetime
    {
        /// <summary>
        /// Every child process Start launched, kept so DisposeAsync can kill each one's whole
        /// process tree.
        /// </summary>
        private readonly List<Process> _processes = new();
        /// <summary>
        /// Lines from the SMTP process's stdout and stderr. Output events arrive on pool threads,
        /// so every append and every read locks on this builder.
        /// </summary>
        private readonly StringBuilder _smtpOutput = new();
        private string _dir;
        public WebApplication App { get; private set; }
        /// <summary>
        /// Every formatted message from every category and level, since QueueLogger reports all
        /// levels as enabled.
        /// </summary>
        public ConcurrentQueue<string> Logs { get; } = new();
        /// <summary>
        /// Kept after startup so SignIn can validate tokens with the same issuer and key the host
        /// was built with.
        /// </summary>
        public Dictionary<string, string> Settings { get; private set; }

        public async Task InitializeAsync()
        {
            // A new directory per fixture, so the SQLite file below starts empty.
            _dir = Directory.CreateTempSubdirectory("prms-tests").FullName;
            int s3Port = FreePort(), smtpPort = FreePort();
            Start("python3", $"-m moto.server -H 127.0.0.1 -p {s3Port}", null);
            // -u makes Python unbuffered, so each line the SMTP server prints reaches _smtpOutput
            // at once; WaitForMail relies on this.
            Start("/usr/bin/python3", $"-u -m aiosmtpd -n -l 127.0.0.1:{smtpPort}", _smtpOutput);
            // Each wait retries for up to 30 seconds before letting the connection error through.
            await WaitForPort(s3Port);
            await WaitForPort(smtpPort);

            // Keys use ':' as the configuration section separator.
            Settings = new Dictionary<string, string>
            {
                ["ConnectionStrings:Default"] = $"Data Source={Path.Combine(_dir, "prms.db")}",
                ["ObjectStorage:ServiceUrl"] = $"http://127.0.0.1:{s3Port}",
                ["ObjectStorage:Bucket"] = "prms-tests",
                ["ObjectStorage:AccessKey"] = "test",
                ["ObjectStorage:SecretKey"] = "test",
                ["ObjectStorage:Region"] = "us-east-1",
                ["Smtp:Host"] = "127.0.0.1",
                ["Smtp:Port"] = smtpPort.ToString(),
                ["Smtp:From"] = "reports@prms.test",
                ["Jwt:Key"] = "test-signing-key-of-at-least-thirty-two-bytes!",
                ["Jwt:Issuer"] = "prms-tests",
                ["Jwt:ExpiryMinutes"] = "60",
                ["FilePaths:Cases"] = "cases",
                ["FilePaths:CoverTemplates"] = "cover-templates",
                ["FilePaths:FinalizedCases"] = "finalized-cases",
                ["FilePaths:FinalizedBulkCases"] = "finalized-bulk-cases",
                ["PythonDll:DllPathDev"] = "libpython3.11.so.1.0",
                ["PythonDll:DllPathProd"] = "libpython3.11.so.1.0",
            };

            var builder = WebApplication.CreateBuilder(new WebApplicationOptions { ContentRootPath = _dir });
            builder.Configuration.AddInMemoryCollection(Settings);
            // Port 0 lets the OS choose any free port for the host, so it needs no fixed port.
            builder.WebHost.UseUrls("http://127.0.0.1:0");
            // Added next to the default providers, so every log line also lands in Logs.
            builder.Logging.AddProvider(new QueueLoggerProvider(Logs));
            builder.Services.AddBusinessLayer(builder.Configuration);
            App = builder.Build();
            // EnsureCreated builds the tables from the model without migrations; the throwaway
            // scope disposes the context before the host starts.
            using (var scope = App.Services.CreateScope())
            {
                scope.ServiceProvider.GetRequiredService<PrmsDbContext>().Database.EnsureCreated();
            }
            await App.StartAsync();
        }

        public async Task DisposeAsync()
        {
            // App is still null if InitializeAsync failed before Build; the processes are killed
            // either way.
            if (App != null)
            {
                await App.StopAsync();
                await App.DisposeAsync();
            }
            foreach (var p in _processes)
            {
                // Kill(true) ends the process and its children; InvalidOperationException, raised
                // when a process has already exited, is ignored so cleanup carries on with the
                // others.
                try { p.Kill(true); p.WaitForExit(5000); } catch (InvalidOperationException) { }
            }
        }

        /// <summary>
        /// The caller owns the returned scope and must dispose it.
        /// </summary>
        public IServiceScope NewScope() => App.Services.CreateScope();

        public static T Get<T>(IServiceScope scope) => scope.ServiceProvider.GetRequiredService<T>();

        /// <summary>
        /// Awaits the call and asserts its status code, for example Is(404, ...) for a missing
        /// record.
        /// </summary>
        public static async Task Is(int status, Task<ResponseType> call) => Assert.Equal(status, (await call).StatusCode);

        // Runs the call on a service of a scope of its own.
        public async Task<R> Call<T, R>(Func<T, Task<R>> call)
        {
            using var scope = NewScope();
            return await call(Get<T>(scope));
        }

        /// <summary>
        /// Shortcut for service calls that answer a ResponseType.
        /// </summary>
        public Task<ResponseType> Call<T>(Func<T, Task<ResponseType>> call) => Call<T, ResponseType>(call);

        // The text of each page of the stored PDF at a key or a link; null while it is not there.
        public async Task<string[]> StoredPdfPages(string keyOrLink)
        {
            // Values starting with "http" are fetched as they are; anything else is treated as a
            // storage key and turned into a URL by GetObject.
            var url = keyOrLink.StartsWith("http") ? keyOrLink : await App.Services.GetRequiredService<IObjectStorageService>().GetObject(keyOrLink, 5);
            using var response = await new HttpClient().GetAsync(url);
            // A missing object answers with a non-success status, which gives null here; WaitUntil
            // polls on that null.
            if (!response.IsSuccessStatusCode) return null;
            var reader = new PdfReader(await response.Content.ReadAsByteArrayAsync());
            // PdfReader numbers pages from 1, so the range runs from 1 to NumberOfPages inclusive.
            return Enumerable.Range(1, reader.NumberOfPages).Select(page => PdfPageText(reader, page)).ToArray();
        }

        public string SmtpOutput
        {
            // Takes the same lock as the output handler in Start, so the copy is never taken
            // mid-append.
            get { lock (_smtpOutput) return _smtpOutput.ToString(); }
        }

        // Waits until the SMTP server's output holds the text; answers the output.
        public async Task<string> WaitForMail(string text, int seconds = 10)
        {
            // Checks every 100 ms and answers the whole output so far, not only the message that
            // matched.
            var until = DateTime.UtcNow.AddSeconds(seconds);
            while (DateTime.UtcNow < until)
            {
                var output = SmtpOutput;
                if (output.Contains(text)) return output;
                await Task.Delay(100);
            }
            throw new TimeoutException($"No mail with '{text}' reached the SMTP server.");
        }

        /// <summary>
        /// The condition runs before the deadline is checked, so it is always tried at least once,
        /// and a slow condition can run past the deadline.
        /// </summary>
        public static async Task WaitUntil(Func<Task<bool>> condition, int seconds = 30)
        {
            var until = DateTime.UtcNow.AddSeconds(seconds);
            while (!await condition())
            {
                if (DateTime.UtcNow > until) throw new TimeoutException("Condition not met in time.");
                await Task.Delay(200);
            }
        }

        // A user stored straight in the database (there is no admin sign-up).
        public async Task<User> CreateUserAsync(string email, string password, bool isAdmin = false, string firmName = "Test Firm")
        {
            using var scope = NewScope();
            var context = scope.ServiceProvider.GetRequiredService<PrmsDbContext>();
            var user = new User
            {
                Id = Guid.NewGuid(),
                FirstName = "Test",
                LastName = "User",
                Email = email,
                Password = PasswordConfigurations.Hash(password),
                Phone = "+15550100",
                FirmName = firmName,
                Country = "USA",
                Status = UserStatuses.Verified,
                IsAdmin = isAdmin
            };
            context.Users.Add(user);
            await context.SaveChangesAsync();
            return user;
        }

        // Sets the current HttpContext user from a token that IJwtToken makes, as a caller would.
        public void SignIn(IServiceProvider services, User user)
        {
            // The token comes from the application's own IJwtToken, so its claims match what the
            // services expect from a signed-in caller.
            var token = services.GetRequiredService<IJwtToken>().GenerateToken(user);
            // MapInboundClaims = false keeps the claim types exactly as written in the token.
            // Issuer and audience are both checked against Jwt:Issuer, and default lifetime checks
            // apply, so the token must not have expired.
            var principal = new JwtSecurityTokenHandler { MapInboundClaims = false }.ValidateToken(token, new TokenValidationParameters
            {
                ValidIssuer = Settings["Jwt:Issuer"],
                ValidAudience = Settings["Jwt:Issuer"],
                IssuerSigningKey = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(Settings["Jwt:Key"]))
            }, out _);
            // Only services that read the user through the IHttpContextAccessor of this same
            // provider see this principal.
            services.GetRequiredService<IHttpContextAccessor>().HttpContext = new DefaultHttpContext { User = principal };
        }

        // A letter-size PDF; each text is drawn with its left edge at X and its top at Top
        // points from the page's top edge.
        public static byte[] MakePdf(int pages, params (int Page, float X, float Top, string Text)[] texts)
        {
            using var stream = new MemoryStream();
            // Letter size is 612 by 792 points.
            var document = new Document(PageSize.Letter);
            var writer = PdfWriter.GetInstance(document, stream);
            document.Open();
            // A standard Helvetica font in CP1252 encoding that is not embedded in the file.
            var font = BaseFont.CreateFont(BaseFont.HELVETICA, BaseFont.CP1252, false);
            for (int page = 1; page <= pages; page++)
            {
                // Each page after the first needs NewPage before drawing.
                if (page > 1) document.NewPage();
                var content = writer.DirectContent;
                content.BeginText();
                content.SetFontAndSize(font, 12);
                foreach (var t in texts.Where(t => t.Page == page))
                {
                    // PDF y runs upward from the bottom, so the baseline sits at height minus Top
                    // minus the 12-point font size. Example: Top 100 gives 792 - 100 - 12 = 680.
                    content.SetTextMatrix(t.X, PageSize.Letter.Height - t.Top - 12);
                    content.ShowText(t.Text);
                }
                content.EndText();
                // An empty page is not written, so every page gets a mark.
                content.Rectangle(1, 1, 1, 1);
                content.Stroke();
            }
            // Close writes the rest of the file into the stream; MemoryStream.ToArray still works
            // after the stream is closed.
            document.Close();
            return stream.ToArray();
        }

        // The strings a page shows (Tj/TJ): this iTextSharp has no PdfTextExtractor.
        public static string PdfPageText(PdfReader reader, int page)
        {
            // Tokenises the page's raw content stream into operands and operators.
            var parser = new PdfContentParser(new PrTokeniser(reader.GetPageContent(page)));
            var text = new StringBuilder();
            var operands = new List<PdfObject>();
            // Each Parse call fills operands with the operands and then the operator last; an
            // empty list means the stream has ended.
            while (parser.Parse(operands).Count > 0)
            {
                var op = operands[^1].ToString();
                // Tj shows one string. TJ shows an array that mixes strings with spacing numbers,
                // and OfType drops those numbers. Every other operator gives null and is skipped.
                var parts = op == "Tj" ? new[] { operands[0] } : op == "TJ" ? ((PdfArray)operands[0]).ArrayList.Cast<PdfObject>() : null;
                if (parts != null)
                {
                    // One line per text-showing operator. For a MakePdf page this is one line per
                    // drawn text, in drawing order.
                    text.AppendJoin("", parts.OfType<PdfString>().Select(x => x.ToUnicodeString())).Append('\n');
                }
            }
            return text.ToString();
        }

        /// <summary>
        /// The form field is named "file".
        /// </summary>
        public static IFormFile FormFile(byte[] bytes, string fileName, string contentType = "application/pdf")
        {
            return new FormFile(new MemoryStream(bytes), 0, bytes.Length, "file", fileName)
            {
                Headers = new HeaderDictionary(),
                ContentType = contentType
            };
        }

        /// <summary>
        /// Both streams are redirected and read asynchronously even when output is null, so the
        /// pipes keep draining and the child never stalls on a full buffer.
        /// </summary>
        private void Start(string file, string args, StringBuilder output)
        {
            var info = new ProcessStartInfo(file, args)
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false
            };
            var process = new Process { StartInfo = info };
            DataReceivedEventHandler append = (_, e) =>
            {
                // e.Data is null when a stream closes; such events are dropped.
                if (output != null && e.Data != null) lock (output) output.AppendLine(e.Data);
            };
            process.OutputDataReceived += append;
            process.ErrorDataReceived += append;
            process.Start();
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            _processes.Add(process);
        }

        /// <summary>
        /// Binding to port 0 makes the OS assign a free port, which is released again before
        /// returning.
        /// </summary>
        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Retries every 200 ms; once 30 seconds have passed, the exception filter no longer
        /// matches and the SocketException propagates.
        /// </summary>
        private static async Task WaitForPort(int port)
        {
            var until = DateTime.UtcNow.AddSeconds(30);
            while (true)
            {
                try
                {
                    using var client = new TcpClient();
                    await client.ConnectAsync(IPAddress.Loopback, port);
                    return;
                }
                catch (SocketException) when (DateTime.UtcNow < until)
                {
                    await Task.Delay(200);
                }
            }
        }

        /// <summary>
        /// Every category gets a logger over the one shared queue; category names are not recorded.
        /// </summary>
        private class QueueLoggerProvider : ILoggerProvider
        {
            private readonly ConcurrentQueue<string> _logs;
            public QueueLoggerProvider(ConcurrentQueue<string> logs) => _logs = logs;
            public ILogger CreateLogger(string categoryName) => new QueueLogger(_logs);
            public void Dispose() { }

            private class QueueLogger : ILogger
            {
                private readonly ConcurrentQueue<string> _logs;
                public QueueLogger(ConcurrentQueue<string> logs) => _logs = logs;
                /// <summary>
                /// No scope support: scope data is not recorded.
                /// </summary>
                public IDisposable BeginScope<TState>(TState state) => null;
                public bool IsEnabled(LogLevel logLevel) => true;
                /// <summary>
                /// Only the formatter's text is stored; an exception appears only if the formatter
                /// includes it.
                /// </summary>
                public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter)
                    => _logs.Enqueue(formatter(state, exception));
            }
        }
    }

    /// <summary>
    /// Test classes marked [Collection("app")] share one AppFixture instance, and xUnit runs the
    /// tests of a collection one after another.
    /// </summary>
    [CollectionDefinition("app")]
    public class AppCollection : ICollectionFixture<AppFixture>
    {
    }
}
