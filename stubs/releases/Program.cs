// Stands in for the GitHub releases API (GET .../releases/latest) and its asset downloads, which
// these machines can't reach: the updater is pointed at it with UFC3_RELEASES_API.
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace ReleasesServer;

/// <summary>
/// releases-server.exe FOLDER PORT TAG: on http://127.0.0.1:PORT/ serves release TAG, whose assets
/// are the files of FOLDER. Any path ending in /releases/latest answers the release as JSON;
/// /releases/download/TAG/NAME serves the file NAME. Runs until it is ended.
/// </summary>
static class Program
{
    static int Main(string[] args)
    {
        if (args.Length != 3)
        {
            Console.Error.WriteLine("usage: releases-server.exe FOLDER PORT TAG");
            return 2;
        }
        var folder = Path.GetFullPath(args[0]);
        var tag = args[2];
        var site = $"http://127.0.0.1:{int.Parse(args[1])}/";
        var listener = new HttpListener();
        listener.Prefixes.Add(site);
        listener.Start();
        // Callers wait for this line before they ask.
        Console.WriteLine("listening on " + site);

        var downloads = "/releases/download/" + tag + "/";
        while (true)
        {
            var ctx = listener.GetContext();
            var path = Uri.UnescapeDataString(ctx.Request.Url.AbsolutePath);
            Console.WriteLine(ctx.Request.HttpMethod + " " + path);
            try
            {
                var name = path.StartsWith(downloads) ? path.Substring(downloads.Length) : "";
                if (path.EndsWith("/releases/latest"))
                    Send(ctx.Response, "application/json; charset=utf-8", Encoding.UTF8.GetBytes(Latest(folder, tag, site)));
                else if (name.Length > 0 && !name.Contains('/') && File.Exists(Path.Combine(folder, name)))
                    SendFile(ctx.Response, Path.Combine(folder, name));
                else
                {
                    ctx.Response.StatusCode = 404;
                    ctx.Response.Close();
                }
            }
            catch (Exception e)
            {
                // A client that hangs up mid-download must not end the server.
                Console.Error.WriteLine(path + ": " + e.Message);
            }
        }
    }

    /// <summary>The release as the API has it: every file of the folder an asset with its SHA-256 digest.</summary>
    static string Latest(string folder, string tag, string site)
    {
        var assets = Directory.GetFiles(folder).OrderBy(f => f, StringComparer.Ordinal).Select(f =>
            "{\"name\":" + Json(Path.GetFileName(f)) + ",\"size\":" + new FileInfo(f).Length
            + ",\"browser_download_url\":" + Json(site + "releases/download/" + Uri.EscapeDataString(tag) + "/" + Uri.EscapeDataString(Path.GetFileName(f)))
            + ",\"digest\":" + Json("sha256:" + Sha256(f)) + "}");
        return "{\"tag_name\":" + Json(tag) + ",\"name\":" + Json(tag)
            + ",\"html_url\":" + Json(site + "releases/tag/" + Uri.EscapeDataString(tag))
            + ",\"assets\":[" + string.Join(",", assets) + "]}";
    }

    static string Json(string s) => "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";

    static string Sha256(string file)
    {
        using var sha = SHA256.Create();
        using var fs = File.OpenRead(file);
        return BitConverter.ToString(sha.ComputeHash(fs)).Replace("-", "").ToLowerInvariant();
    }

    static void Send(HttpListenerResponse r, string type, byte[] body)
    {
        r.ContentType = type;
        r.ContentLength64 = body.Length;
        r.OutputStream.Write(body, 0, body.Length);
        r.Close();
    }

    static void SendFile(HttpListenerResponse r, string file)
    {
        using var fs = File.OpenRead(file);
        r.ContentType = "application/octet-stream";
        r.ContentLength64 = fs.Length;
        fs.CopyTo(r.OutputStream);
        r.Close();
    }
}
