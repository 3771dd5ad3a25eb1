// Stands in for the Codex command-line tool. The real tool signs in to ChatGPT in a browser and
// asks a hosted model, and neither can be reached here; this answers just the calls that
// CodexBridge makes, in the CODEX_HOME folder that CodexBridge sets.
using System.Buffers.Text;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

var home = Environment.GetEnvironmentVariable("CODEX_HOME") ??
    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".codex");
var auth = Path.Combine(home, "auth.json");

switch (args)
{
    case ["login", "status"]:
        if (!File.Exists(auth)) { Console.WriteLine("Not logged in"); return 1; }
        Console.WriteLine("Logged in using ChatGPT");
        return 0;
    case ["login"]:
        // The browser sign-in is not rebuilt: the sign-in it would end in is written at once.
        var claims = new JsonObject
        {
            ["email"] = Environment.UserName + "@localhost",
            ["https://api.openai.com/auth"] = new JsonObject { ["chatgpt_plan_type"] = "free" }
        };
        var idToken = Encode("""{"alg":"none","typ":"JWT"}""") + "." + Encode(claims.ToJsonString()) + ".";
        Directory.CreateDirectory(home);
        File.WriteAllText(auth, new JsonObject { ["tokens"] = new JsonObject { ["id_token"] = idToken } }.ToJsonString());
        Console.WriteLine("Successfully logged in");
        return 0;
    case ["logout"]:
        File.Delete(auth);
        Console.WriteLine("Successfully logged out");
        return 0;
    case ["exec", .., "-"]:
        // "-" means the prompt comes on standard input; it is read first, as a pipe's writer expects.
        var prompt = Console.In.ReadToEnd();
        if (!File.Exists(auth)) { Console.Error.WriteLine("Not logged in. Run codex login first."); return 1; }
        var schema = Array.IndexOf(args, "--output-schema");
        if (schema < 0 || schema + 1 >= args.Length || !File.Exists(args[schema + 1]))
        {
            Console.Error.WriteLine("The output schema file was not found.");
            return 1;
        }
        // The model is not rebuilt either: the operator's text, after the prompt's first
        // "Request: " line, comes back as the command unchanged.
        var marker = prompt.IndexOf("\nRequest: ", StringComparison.Ordinal);
        var command = (marker < 0 ? prompt : prompt[(marker + "\nRequest: ".Length)..]).Trim();
        Console.WriteLine(new JsonObject
        {
            ["command"] = command,
            ["explanation"] = "This is your request unchanged: the Codex stand-in drafts no command of its own.",
            ["risk"] = "medium"
        }.ToJsonString());
        return 0;
    default:
        Console.Error.WriteLine("The Codex stand-in answers only login, login status, logout and exec with the prompt on standard input (-).");
        return 2;
}

static string Encode(string text) => Base64Url.EncodeToString(Encoding.UTF8.GetBytes(text));
