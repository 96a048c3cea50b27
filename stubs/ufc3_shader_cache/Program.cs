// Stands in for ufc3_shader_cache.exe, the game's tool that translates and links the game's shaders
// into the native renderer's cache. Usage: ufc3_shader_cache.exe GAME_DATA CACHE_FOLDER.
// Here the cache is a digest of the game files: shader_cache.bin lists each file's SHA-256, and
// shader_cache_linked.bin is the SHA-256 of that list.
using System.Security.Cryptography;
using System.Text;

namespace Ufc3ShaderCacheStandIn;

/// <summary>The stand-in shader cache tool.</summary>
static class Program
{
    /// <summary>
    /// The tests see a wrong call count only as exit code 1. The message goes to stderr.
    /// </summary>
    static int Main(string[] args)
    {
        if (args.Length != 2)
            return Fail(1, "usage: ufc3_shader_cache GAME_DATA CACHE_FOLDER");
        var (data, cache) = (args[0], args[1]);

        // UFC3_STANDIN_CACHE_FAIL=CODE makes the build fail with that exit code, as a broken install would.
        var fail = Environment.GetEnvironmentVariable("UFC3_STANDIN_CACHE_FAIL");
        if (!string.IsNullOrEmpty(fail))
            return Fail(int.Parse(fail), "failing as UFC3_STANDIN_CACHE_FAIL asks");
        if (!File.Exists(Path.Combine(data, "default.xex")))
            return Fail(2, "default.xex is not in " + data);

        var list = new StringBuilder();
        var files = Directory.GetFiles(data, "*", SearchOption.AllDirectories)
            .Select(f => f.Substring(data.TrimEnd(Path.DirectorySeparatorChar).Length + 1))
            .OrderBy(f => f, StringComparer.Ordinal).ToList();
        using (var sha = SHA256.Create())
        {
            foreach (var f in files)
            {
                using var s = File.OpenRead(Path.Combine(data, f));
                list.Append(Hex(sha.ComputeHash(s))).Append("  ").Append(f.Replace('\\', '/')).Append('\n');
            }
            var bytes = Encoding.UTF8.GetBytes(list.ToString());
            File.WriteAllBytes(Path.Combine(cache, "shader_cache.bin"), bytes);
            File.WriteAllText(Path.Combine(cache, "shader_cache_linked.bin"), Hex(sha.ComputeHash(bytes)) + "\n");
        }
        Console.WriteLine($"ufc3_shader_cache: {files.Count} game files -> {Path.Combine(cache, "shader_cache.bin")}");
        return 0;
    }

    static string Hex(byte[] b) => BitConverter.ToString(b).Replace("-", "").ToLowerInvariant();

    /// <summary>Writes the ": error: " line the launcher picks out of stderr and returns the code.</summary>
    static int Fail(int code, string message)
    {
        Console.Error.WriteLine("ufc3_shader_cache: error: " + message);
        return code;
    }
}
