// Stand-in for Stripe's REST API (api.stripe.com/v1), for the three calls StripeAppService makes through
// new StripeClient(apiKey, apiBase: stub.BaseUrl): POST /v1/tokens (card), POST /v1/customers (with a token
// as source) and POST /v1/charges (for a customer). Each answer holds the id it makes, all that is read of it.
// Requests are form-encoded and need a bearer API key. Charges are recorded in memory, in order.
// Every charge is declined (402 card_error, card_declined) unless ApproveCharges is set to true.
using System.Collections.Concurrent;
using System.Net;
using System.Text;
using System.Text.Json.Nodes;

namespace Stubs;

public sealed class StripeStub : LoopbackServer
{
    public sealed record Charge(string Id, string Customer, long Amount, string Status, string? ReceiptEmail);

    private readonly ConcurrentQueue<Charge> _chargeLog = new();

    /// <summary>False by default: every charge is declined. Only a test's own call sets it.</summary>
    public bool ApproveCharges { get; set; }
    /// <summary>Every charge attempted, in order; declined ones have Status "failed".</summary>
    public IReadOnlyList<Charge> Charges => _chargeLog.ToArray();

    private StripeStub(int port) : base(port) { }

    /// <summary>Starts a stub on the given port, or on a free one when port is 0.</summary>
    public static StripeStub Start(int port = 0) => new StripeStub(port).Listen<StripeStub>();

    protected override void Handle(HttpListenerContext ctx)
    {
        var req = ctx.Request;
        var (status, json) = (404, Error("invalid_request_error", null, $"Unrecognized request URL ({req.HttpMethod}: {req.Url?.AbsolutePath})."));
        try
        {
            var auth = req.Headers["Authorization"] ?? "";
            if (!auth.StartsWith("Bearer ", StringComparison.Ordinal) || auth.Length <= 7)
                (status, json) = (401, Error("invalid_request_error", null, "You did not provide an API key."));
            else
            {
                var form = ReadForm(req);
                (status, json) = (req.HttpMethod, req.Url!.AbsolutePath.TrimEnd('/')) switch
                {
                    ("POST", "/v1/tokens") => (200, Id("tok_" + NewId())),
                    ("POST", "/v1/customers") => (200, Id("cus_" + NewId())),
                    ("POST", "/v1/charges") => CreateCharge(form),
                    _ => (status, json),
                };
            }
        }
        catch (Exception e) { (status, json) = (500, Error("api_error", null, e.Message)); }
        var bytes = Encoding.UTF8.GetBytes(json.ToJsonString());
        ctx.Response.StatusCode = status;
        ctx.Response.ContentType = "application/json";
        ctx.Response.ContentLength64 = bytes.Length;
        ctx.Response.OutputStream.Write(bytes);
        ctx.Response.Close();
    }

    private (int, JsonObject) CreateCharge(Dictionary<string, string> f)
    {
        var approve = ApproveCharges;
        var charge = new Charge("ch_" + NewId(), f.GetValueOrDefault("customer", ""), long.Parse(f.GetValueOrDefault("amount", "")),
            approve ? "succeeded" : "failed", f.GetValueOrDefault("receipt_email"));
        _chargeLog.Enqueue(charge);
        if (!approve)
            return (402, Error("card_error", "card_declined", "Your card was declined."));
        return (200, Id(charge.Id));
    }

    private static JsonObject Id(string id) => new() { ["id"] = id };

    private static JsonObject Error(string type, string? code, string message) => new()
    {
        ["error"] = new JsonObject { ["type"] = type, ["code"] = code, ["message"] = message },
    };

    private static Dictionary<string, string> ReadForm(HttpListenerRequest req)
    {
        using var reader = new StreamReader(req.InputStream, Encoding.UTF8);
        var form = new Dictionary<string, string>();
        foreach (var pair in reader.ReadToEnd().Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var eq = pair.IndexOf('=');
            form[WebUtility.UrlDecode(eq < 0 ? pair : pair[..eq])] = WebUtility.UrlDecode(eq < 0 ? "" : pair[(eq + 1)..]);
        }
        return form;
    }

    private static string NewId() => Guid.NewGuid().ToString("N")[..24];
}
