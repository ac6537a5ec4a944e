// Stand-in for Stripe's payment-intents endpoint (POST /v1/payment_intents): Stripe can't be
// reached here, so this plain HTTP listener on a loopback port answers in its place, taking every
// request as a payment-intent request. It answers every payment unpaid ("requires_payment_method");
// only a test that sets AnswerPaid gets "succeeded". Point the setting Stripe:ApiBase at Url to use it.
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
            using var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8);
            var form = HttpUtility.ParseQueryString(reader.ReadToEnd());
            LastRequest = form;
            long.TryParse(form["amount"], out var amount);
            var body = new Dictionary<string, object>
            {
                ["id"] = "pi_" + Guid.NewGuid().ToString("N")[..24],
                ["amount"] = amount,
                ["currency"] = form["currency"],
                ["payment_method"] = form["payment_method"],
                ["status"] = AnswerPaid ? "succeeded" : "requires_payment_method"
            };

            var bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(body));
            context.Response.ContentType = "application/json";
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
