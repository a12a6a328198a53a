// Stand-in for the ETC launcher's editor session, not the launcher itself: this machine plays the one
// server, and "apply" writes the files under the Settings folder beside this exe.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

static class Program
{
    static int Main(string[] args)
    {
        int utility = Array.IndexOf(args, "--utility");
        if (!args.Contains("--editor-session") || utility < 0 || utility + 1 >= args.Length) { Console.Error.WriteLine("usage: ETCLauncher --editor-session --utility NAME"); return 2; }
        string name = args[utility + 1], settings = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Settings");
        var json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        var answers = new Dictionary<string, object>();
        var input = new StreamReader(Console.OpenStandardInput(), new UTF8Encoding(false));
        var output = new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" };
        output.WriteLine(json.Serialize(new { status = "ready" }));
        for (string line; (line = input.ReadLine()) != null;)
        {
            var request = json.Deserialize<Dictionary<string, object>>(line);
            string action = Convert.ToString(request["action"]), id = request.ContainsKey("requestId") ? Convert.ToString(request["requestId"]) : "";
            if (action == "close") return 0;
            if (action == "apply-status") output.WriteLine(json.Serialize(answers.ContainsKey(id) ? answers[id] : new Dictionary<string, object> { { "status", "unknown" }, { "requestId", id }, { "message", "알 수 없는 요청번호입니다." } }));
            else if (action == "apply") output.WriteLine(json.Serialize(answers[id] = Apply((ArrayList)request["files"], name, settings, id)));
        }
        return 0;
    }

    static object Apply(ArrayList files, string name, string settings, string id)
    {
        var checkedFiles = new List<KeyValuePair<string, byte[]>>();
        foreach (Dictionary<string, object> file in files)
        {
            string path = Convert.ToString(file["path"]);
            byte[] bytes = Convert.FromBase64String(Convert.ToString(file["contentBase64"]));
            string[] parts = path.Split('/');
            string hash; using (var sha = SHA256.Create()) hash = BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "");
            if (parts[0] != name || parts.Length < 2 || parts.Any(x => x.Length == 0 || x == "." || x == "..") || !hash.Equals(Convert.ToString(file["sha256"]), StringComparison.OrdinalIgnoreCase))
                return new { status = "failed", requestId = id, acceptance = "not-accepted", message = "파일 확인에 실패해 요청을 받지 않았습니다: " + path };
            checkedFiles.Add(new KeyValuePair<string, byte[]>(Path.Combine(settings, Path.Combine(parts)), bytes));
        }
        if (checkedFiles.All(x => File.Exists(x.Key) && File.ReadAllBytes(x.Key).SequenceEqual(x.Value)))
            return new { status = "nochange", requestId = id, message = "변경된 파일이 없습니다." };
        foreach (var file in checkedFiles) { Directory.CreateDirectory(Path.GetDirectoryName(file.Key)); File.WriteAllBytes(file.Key, file.Value); }
        return new { status = "saved", requestId = id, message = "파일 " + checkedFiles.Count + "개를 저장했습니다.",
            servers = new[] { new { server = Environment.MachineName, success = true, message = "저장 완료", connectedAddress = "127.0.0.1" } } };
    }
}
