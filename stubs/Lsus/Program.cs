// Stand-in for the LSUS licensing server and its sign-in, which can't be had here. It listens on
// http://127.0.0.1:<port>/ (--port) and knows the users given as --user name:password.
// GET subscriptions: a licence server, so it always refuses: 403 with a ProblemDetails body whose
// detail names the licence key asked about. It never makes a subscription key.
// POST connect/token: the OAuth 2.0 password grant; a known user and password get a fresh random
// access token, anything else 400 with {"error":"invalid_grant"}.
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using System.Web;

var port = 0;
var users = new Dictionary<string, string>();
for (var i = 0; i + 1 < args.Length; i += 2)
{
	if (args[i] == "--port")
		port = int.Parse(args[i + 1]);
	else if (args[i] == "--user" && args[i + 1].Split(':', 2) is [var name, var password])
		users[name] = password;
}

var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{port}/");
listener.Start();
Console.WriteLine($"LSUS stand-in listening on http://127.0.0.1:{port}/");

while (true)
{
	var context = listener.GetContext();
	var request = context.Request;
	Console.WriteLine($"{request.HttpMethod} {request.Url.PathAndQuery}");
	(int status, object body) answer = (request.HttpMethod, request.Url.AbsolutePath) switch
	{
		("GET", "/subscriptions") => (403, new
		{
			title = "Forbidden",
			status = 403,
			detail = $"No subscription for licence key '{request.QueryString["licenseKey"]}'."
		}),
		("POST", "/connect/token") => SignIn(HttpUtility.ParseQueryString(new StreamReader(request.InputStream).ReadToEnd())),
		_ => (404, new { title = "Not Found", status = 404 })
	};
	context.Response.StatusCode = answer.status;
	context.Response.ContentType = answer.status == 403 ? "application/problem+json" : "application/json";
	JsonSerializer.Serialize(context.Response.OutputStream, answer.body);
	context.Response.Close();
}

(int, object) SignIn(System.Collections.Specialized.NameValueCollection form)
{
	if (form["grant_type"] == "password" && form["username"] is string user
		&& users.TryGetValue(user, out var password) && password == form["password"])
		return (200, new { access_token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)), token_type = "Bearer" });
	return (400, new { error = "invalid_grant" });
}
