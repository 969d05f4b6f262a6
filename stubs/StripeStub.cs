// Stand-in for Stripe's REST API (api.stripe.com/v1), for the calls Stripe.net makes through
// new StripeClient(apiKey, apiBase: stub.BaseUrl): POST /v1/tokens (card), POST /v1/customers (with a token
// as source), POST /v1/charges (for a customer), and GET of a customer or charge by id.
// Requests are form-encoded and need a bearer API key. Tokens, customers and charges live in memory.
// Every charge is declined (402 card_error, card_declined) unless ApproveCharges is set to true.
using System.Collections.Concurrent;
using System.Net;
using System.Text;
using System.Text.Json.Nodes;

namespace Stubs;

public sealed class StripeStub : LoopbackServer
{
    public sealed record Token(string Id, string CardId, string Brand, string Last4, int ExpMonth, int ExpYear, string? Name);
    public sealed record Customer(string Id, string? Email, string? Name, string? DefaultSource);
    public sealed record Charge(string Id, string Customer, long Amount, string Currency, string Status,
        string? ReceiptEmail, string? Description);

    private readonly ConcurrentDictionary<string, (Token Token, bool Used)> _tokens = new();
    private readonly ConcurrentDictionary<string, Customer> _customers = new();
    private readonly ConcurrentDictionary<string, Charge> _charges = new();
    private readonly ConcurrentQueue<Charge> _chargeLog = new();
    private readonly object _gate = new();

    /// <summary>False by default: every charge is declined. Only a test's own call sets it.</summary>
    public bool ApproveCharges { get; set; }
    /// <summary>Every charge attempted, in order; declined ones have Status "failed".</summary>
    public IReadOnlyList<Charge> Charges => _chargeLog.ToArray();
    public IReadOnlyCollection<Customer> Customers => _customers.Values.ToArray();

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
                var path = req.Url!.AbsolutePath.TrimEnd('/');
                lock (_gate)
                {
                    (status, json) = (req.HttpMethod, path) switch
                    {
                        ("POST", "/v1/tokens") => CreateToken(form),
                        ("POST", "/v1/customers") => CreateCustomer(form),
                        ("POST", "/v1/charges") => CreateCharge(form),
                        ("GET", var p) when p.StartsWith("/v1/customers/") && _customers.TryGetValue(p[14..], out var c) => (200, ToJson(c)),
                        ("GET", var p) when p.StartsWith("/v1/charges/") && _charges.TryGetValue(p[12..], out var ch) => (200, ToJson(ch)),
                        ("GET", var p) when p.StartsWith("/v1/customers/") || p.StartsWith("/v1/charges/") =>
                            (404, Error("invalid_request_error", "resource_missing", $"No such object: '{p[(p.LastIndexOf('/') + 1)..]}'")),
                        _ => (status, json),
                    };
                }
            }
        }
        catch (Exception e) { (status, json) = (500, Error("api_error", null, e.Message)); }
        var bytes = Encoding.UTF8.GetBytes(json.ToJsonString());
        ctx.Response.StatusCode = status;
        ctx.Response.ContentType = "application/json";
        ctx.Response.AddHeader("Request-Id", "req_" + NewId());
        ctx.Response.ContentLength64 = bytes.Length;
        ctx.Response.OutputStream.Write(bytes);
        ctx.Response.Close();
    }

    private (int, JsonObject) CreateToken(Dictionary<string, string> f)
    {
        var number = f.GetValueOrDefault("card[number]", "").Replace(" ", "");
        if (number.Length is < 12 or > 19 || !number.All(char.IsAsciiDigit) || !Luhn(number))
            return (402, Error("card_error", "incorrect_number", "Your card number is incorrect.", "number"));
        if (!int.TryParse(f.GetValueOrDefault("card[exp_month]"), out var month) || month is < 1 or > 12)
            return (402, Error("card_error", "invalid_expiry_month", "Your card's expiration month is invalid.", "exp_month"));
        if (!int.TryParse(f.GetValueOrDefault("card[exp_year]"), out var year)) year = -1;
        if (year is >= 0 and < 100) year += 2000;
        var now = DateTime.UtcNow;
        if (year < now.Year || (year == now.Year && month < now.Month))
            return (402, Error("card_error", "invalid_expiry_year", "Your card's expiration year is invalid.", "exp_year"));
        var brand = number[0] == '4' ? "Visa" : number[0] == '5' ? "MasterCard" : number[..2] is "34" or "37" ? "American Express" : "Unknown";
        var token = new Token("tok_" + NewId(), "card_" + NewId(), brand, number[^4..], month, year, f.GetValueOrDefault("card[name]"));
        _tokens[token.Id] = (token, false);
        return (200, new JsonObject
        {
            ["id"] = token.Id, ["object"] = "token", ["type"] = "card", ["used"] = false, ["livemode"] = false, ["created"] = Now(),
            ["card"] = CardJson(token),
        });
    }

    private (int, JsonObject) CreateCustomer(Dictionary<string, string> f)
    {
        string? cardId = null;
        if (f.TryGetValue("source", out var source))
        {
            if (!_tokens.TryGetValue(source, out var t))
                return (400, Error("invalid_request_error", "resource_missing", $"No such token: '{source}'", "source"));
            if (t.Used)
                return (400, Error("invalid_request_error", "token_already_used", $"You cannot use a Stripe token more than once: {source}.", "source"));
            _tokens[source] = (t.Token, true);
            cardId = t.Token.CardId;
        }
        var customer = new Customer("cus_" + NewId(), f.GetValueOrDefault("email"), f.GetValueOrDefault("name"), cardId);
        _customers[customer.Id] = customer;
        return (200, ToJson(customer));
    }

    private (int, JsonObject) CreateCharge(Dictionary<string, string> f)
    {
        if (!long.TryParse(f.GetValueOrDefault("amount"), out var amount) || amount <= 0)
            return (400, Error("invalid_request_error", "parameter_missing", "Missing or invalid required param: amount.", "amount"));
        if (!f.TryGetValue("currency", out var currency))
            return (400, Error("invalid_request_error", "parameter_missing", "Missing required param: currency.", "currency"));
        if (!f.TryGetValue("customer", out var customerId) || !_customers.TryGetValue(customerId, out var customer))
            return (400, Error("invalid_request_error", "resource_missing", $"No such customer: '{customerId}'", "customer"));
        if (customer.DefaultSource == null)
            return (402, Error("card_error", "missing", "Cannot charge a customer that has no active card", "card"));
        var charge = new Charge("ch_" + NewId(), customer.Id, amount, currency.ToLowerInvariant(),
            ApproveCharges ? "succeeded" : "failed", f.GetValueOrDefault("receipt_email"), f.GetValueOrDefault("description"));
        _charges[charge.Id] = charge;
        _chargeLog.Enqueue(charge);
        if (!ApproveCharges)
        {
            var error = Error("card_error", "card_declined", "Your card was declined.");
            error["error"]!["decline_code"] = "generic_decline";
            error["error"]!["charge"] = charge.Id;
            return (402, error);
        }
        return (200, ToJson(charge));
    }

    private JsonObject ToJson(Customer c) => new()
    {
        ["id"] = c.Id, ["object"] = "customer", ["email"] = c.Email, ["name"] = c.Name,
        ["default_source"] = c.DefaultSource, ["livemode"] = false, ["created"] = Now(),
    };

    private JsonObject ToJson(Charge c) => new()
    {
        ["id"] = c.Id, ["object"] = "charge", ["amount"] = c.Amount, ["amount_captured"] = c.Status == "succeeded" ? c.Amount : 0,
        ["currency"] = c.Currency, ["customer"] = c.Customer, ["status"] = c.Status, ["paid"] = c.Status == "succeeded",
        ["captured"] = c.Status == "succeeded", ["receipt_email"] = c.ReceiptEmail, ["description"] = c.Description,
        ["payment_method"] = _customers[c.Customer].DefaultSource, ["livemode"] = false, ["created"] = Now(),
    };

    private static JsonObject CardJson(Token t) => new()
    {
        ["id"] = t.CardId, ["object"] = "card", ["brand"] = t.Brand, ["last4"] = t.Last4,
        ["exp_month"] = t.ExpMonth, ["exp_year"] = t.ExpYear, ["name"] = t.Name, ["funding"] = "credit",
    };

    private static JsonObject Error(string type, string? code, string message, string? param = null) => new()
    {
        ["error"] = new JsonObject { ["type"] = type, ["code"] = code, ["message"] = message, ["param"] = param },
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

    private static bool Luhn(string digits)
    {
        int sum = 0;
        for (int i = 0; i < digits.Length; i++)
        {
            int d = digits[digits.Length - 1 - i] - '0';
            if (i % 2 == 1 && (d *= 2) > 9) d -= 9;
            sum += d;
        }
        return sum % 10 == 0;
    }

    private static string NewId() => Guid.NewGuid().ToString("N")[..24];
    private static long Now() => DateTimeOffset.UtcNow.ToUnixTimeSeconds();
}
