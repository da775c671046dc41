// Stand-in (remplacement minimal) du serveur de licences (https://license-worker.example/v1/) appelé
// par LicenseManager : il refuse toujours. Chaque requête, quelle que soit la route (license/activate,
// license/validate, updates/check, feature/authorize), reçoit HTTP 200 et le corps que
// LicenseManager lit comme un refus : { "Success": false, "Message": "..." }.
// Il ne délivre jamais de licence, de clé ni de jeton.
// Usage : dotnet run --project stubs/LicenseServer -- <port>   (écoute sur http://127.0.0.1:<port>/)
using System;
using System.Net;
using System.Text;

int port = args.Length > 0 ? int.Parse(args[0]) : 5080;

const string Refusal =
    "{\"Success\":false,\"Message\":\"Licence refusée par le serveur de licences de remplacement (stand-in local).\"}";
byte[] body = Encoding.UTF8.GetBytes(Refusal);

var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{port}/");
listener.Start();
Console.WriteLine($"Serveur de licences de remplacement (refus systématique) sur http://127.0.0.1:{port}/ — Ctrl+C pour arrêter.");
Console.CancelKeyPress += (_, e) => { e.Cancel = true; listener.Stop(); };

while (listener.IsListening)
{
    HttpListenerContext context;
    try { context = await listener.GetContextAsync(); }
    catch (Exception) when (!listener.IsListening) { break; }
    catch (HttpListenerException) { break; }

    try
    {
        Console.WriteLine($"{context.Request.HttpMethod} {context.Request.Url?.AbsolutePath} -> refus");
        context.Response.StatusCode = 200;
        context.Response.ContentType = "application/json; charset=utf-8";
        context.Response.ContentLength64 = body.Length;
        await context.Response.OutputStream.WriteAsync(body);
        context.Response.Close();
    }
    catch (Exception ex)
    {
        // Requête mal formée ou client parti : le serveur continue.
        Console.WriteLine("Réponse impossible : " + ex.Message);
    }
}
