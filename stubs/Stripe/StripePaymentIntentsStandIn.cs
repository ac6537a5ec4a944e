// Stand-in for Stripe's payment-intents endpoint (POST /v1/payment_intents): Stripe can't be
// reached here, so this plain HTTP listener on a loopback port answers in its place. It answers
// every payment unpaid ("requires_payment_method"); only a test that sets AnswerPaid gets
// "succeeded". Point the setting Stripe:ApiBase at Url to use it.
using System.Collections.Specialized;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Web;

namespace Stubs.Stripe
{
    public sealed class StripePaymentIntentsStandIn : IDisposable
    {
        private readonly HttpListener _listener = new();
        private readonly Task _loop;

        public string Url { get; }

        // False (the default): every payment intent answers "requires_payment_method".
        public bool AnswerPaid { get; set; }

        // The form fields of the last payment-intent request.
        public NameValueCollection LastRequest { get; private set; }

        public StripePaymentIntentsStandIn()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            Url = $"http://127.0.0.1:{port}";
            _listener.Prefixes.Add(Url + "/");
            _listener.Start();
            _loop = Task.Run(Serve);
        }

        private async Task Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await _listener.GetContextAsync();
                }
                catch (Exception)
                {
                    // Stopped.
                    return;
                }
                try
                {
                    Answer(context);
                }
                catch (Exception)
                {
                    context.Response.Abort();
                }
            }
        }

        private void Answer(HttpListenerContext context)
        {
            var request = context.Request;
            object body;
            if (request.HttpMethod == "POST" && request.Url.AbsolutePath == "/v1/payment_intents")
            {
                using var reader = new StreamReader(request.InputStream, Encoding.UTF8);
                var form = HttpUtility.ParseQueryString(reader.ReadToEnd());
                LastRequest = form;
                long.TryParse(form["amount"], out var amount);
                body = new Dictionary<string, object>
                {
                    ["id"] = "pi_" + Guid.NewGuid().ToString("N")[..24],
                    ["object"] = "payment_intent",
                    ["amount"] = amount,
                    ["currency"] = form["currency"],
                    ["payment_method"] = form["payment_method"],
                    ["confirmation_method"] = "automatic",
                    ["capture_method"] = "automatic",
                    ["created"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
                    ["livemode"] = false,
                    ["status"] = AnswerPaid ? "succeeded" : "requires_payment_method"
                };
                context.Response.StatusCode = 200;
            }
            else
            {
                body = new Dictionary<string, object>
                {
                    ["error"] = new Dictionary<string, object>
                    {
                        ["type"] = "invalid_request_error",
                        ["message"] = $"Unrecognized request URL ({request.HttpMethod}: {request.Url.AbsolutePath})."
                    }
                };
                context.Response.StatusCode = 404;
            }

            var bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(body));
            context.Response.ContentType = "application/json";
            context.Response.Headers["Request-Id"] = "req_standin";
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes);
            context.Response.Close();
        }

        public void Dispose()
        {
            _listener.Stop();
            _listener.Close();
            try { _loop.Wait(5000); } catch (AggregateException) { }
        }
    }
}
