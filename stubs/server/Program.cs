// Stand-in for the project's back end: the API (/api/) and the function service (/func/) the client talks to.
// A small, plain, working replacement for local testing, not the real server.
// Run: mono bin/Debug/net48/StubServer.exe PORT [DATADIR]   (DATADIR defaults to ./data, relative to the current directory)
// DATADIR must hold students.csv (Id,Name,Number,ClassId); generated PDFs, uploads and print.log go there too.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json;

class Student { public int Id; public string Name, Number; public int ClassId; }
class Exercise { public int Id; public string Number, Name, FileName; public int StudentId, Pages; public short ExerciseType; }

static class Program
{
    static string dataDir;
    static readonly Dictionary<int, Student> students = new Dictionary<int, Student>();
    static readonly List<Exercise> exercises = new List<Exercise>();
    static readonly Dictionary<int, int> vocabulary = new Dictionary<int, int>(); // student id -> running total of Count

    static void Main(string[] args)
    {
        int port = args.Length > 0 ? int.Parse(args[0]) : 5000;
        dataDir = Path.GetFullPath(args.Length > 1 ? args[1] : "data");
        foreach (var line in File.ReadAllLines(Path.Combine(dataDir, "students.csv"), Encoding.UTF8).Skip(1))
        {
            var f = line.Split(',');
            if (f.Length < 4) continue;
            var s = new Student { Id = int.Parse(f[0]), Name = f[1].Trim(), Number = f[2].Trim(), ClassId = int.Parse(f[3]) };
            students[s.Id] = s;
        }
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        Console.WriteLine($"Stub server on http://127.0.0.1:{port}/ (api/ and func/), data in {dataDir}, {students.Count} students");
        while (true)
        {
            var ctx = listener.GetContext();
            try { Handle(ctx); }
            catch (Exception e) { Console.WriteLine("  error: " + e.Message); try { Text(ctx, 500, e.Message); } catch { } }
        }
    }

    static void Handle(HttpListenerContext ctx)
    {
        var req = ctx.Request;
        string path = req.Url.AbsolutePath.TrimEnd('/');
        Console.WriteLine($"{DateTime.Now:HH:mm:ss} {req.HttpMethod} {req.Url.PathAndQuery}");
        string baseUrl = $"{req.Url.Scheme}://{req.Url.Authority}/";

        if (req.HttpMethod == "GET" && path.StartsWith("/api/files/"))
        {
            string name = Uri.UnescapeDataString(path.Substring("/api/files/".Length));
            string file = Path.Combine(dataDir, name);
            if (name.Length == 0 || name.Contains("/") || name.Contains("\\") || name.Contains("..") || !File.Exists(file))
            { Text(ctx, 404, "Not found"); return; }
            Send(ctx, 200, ContentType(name), File.ReadAllBytes(file));
            return;
        }
        if (req.HttpMethod == "POST" && path == "/func/upload")
        {
            var ms = new MemoryStream();
            req.InputStream.CopyTo(ms);
            if (ms.Length == 0) { Json(ctx, Fail("上传内容为空")); return; }
            string ext = Path.GetExtension(req.QueryString["name"] ?? "");
            if (string.IsNullOrEmpty(ext)) ext = ".jpg";
            string stored = "upload-" + Guid.NewGuid().ToString("N") + ext;
            File.WriteAllBytes(Path.Combine(dataDir, stored), ms.ToArray());
            Console.WriteLine($"  stored {stored} ({ms.Length} bytes, device {req.QueryString["device"]})");
            Json(ctx, Ok(baseUrl + "api/files/" + stored));
            return;
        }

        string body;
        using (var r = new StreamReader(req.InputStream, Encoding.UTF8)) body = r.ReadToEnd();
        JsonElement root = default;
        if (!string.IsNullOrWhiteSpace(body)) root = JsonDocument.Parse(body).RootElement;

        switch (req.HttpMethod + " " + path)
        {
            case "POST /api/exercise": MakeExercise(ctx, root, baseUrl, "学案"); break;
            case "POST /api/exercise/survey": MakeExercise(ctx, root, baseUrl, "摸底筛查表"); break;
            case "POST /api/specialSubject/exercise": MakeExercise(ctx, root, baseUrl, "专项学案 " + Int(root, "SpecialSubjectId")); break;
            case "POST /api/exercise/last":
                {
                    int sid = Int(root, "StudentId");
                    if (!students.TryGetValue(sid, out var st)) { Json(ctx, Fail("学生不存在：" + sid)); break; }
                    var ex = exercises.LastOrDefault(e => e.StudentId == sid);
                    if (ex == null) { Json(ctx, Fail("该学生还没有学案：" + sid)); break; }
                    Json(ctx, Ok(ExerciseData(st, ex, baseUrl)));
                    break;
                }
            case "PUT /api/exercise/callbak/print":
                {
                    int id = Int(root, "ExerciseId");
                    var ex = exercises.FirstOrDefault(e => e.Id == id);
                    if (ex == null) { Json(ctx, Fail("学案不存在：" + id)); break; }
                    string line = $"exercise {ex.Id} {ex.Number} printed pages={Int(root, "PrintPage")} time={Str(root, "PrintTime")} computer={Str(root, "ComputerName")}";
                    File.AppendAllText(Path.Combine(dataDir, "print.log"), line + Environment.NewLine);
                    Console.WriteLine("  " + line);
                    Json(ctx, Ok(null));
                    break;
                }
            case "POST /api/exercise/analysis":
                {
                    string number = Str(root, "Number");
                    var ex = exercises.FirstOrDefault(e => e.Number == number);
                    if (ex == null) { Json(ctx, Fail("未找到学案：" + number)); break; }
                    var st = students[ex.StudentId];
                    int count = Int(root, "Count");
                    vocabulary.TryGetValue(st.Id, out int total);
                    vocabulary[st.Id] = total + count;
                    Console.WriteLine($"  saved page of {ex.Number} for student {st.Number}: Count={count}, PageType={Int(root, "PageType")}, total={total + count}");
                    Json(ctx, Ok(new
                    {
                        StudentId = st.Id, StudentName = st.Name, StudentNumber = st.Number, StudentClassId = st.ClassId,
                        Vocabulary = total + count, MarkedCount = count, Result = $"已保存，勾选 {count} 个"
                    }));
                    break;
                }
            case "POST /func/recognize":
                {
                    string image = Str(root, "Image") ?? "";
                    string name = Uri.UnescapeDataString(image.TrimEnd('/').Split('/').Last().Split('?')[0]);
                    string file = Path.Combine(dataDir, name);
                    if (name.Length == 0 || name.Contains("..") || !File.Exists(file)) { Text(ctx, 400, "图片不存在：" + name); break; }
                    var found = Recognizer.Read(file);
                    if (found == null) { Text(ctx, 400, "未识别到页面标记"); break; }
                    var ex = exercises.FirstOrDefault(e => e.Number == found.Value.Number);
                    short pageType = (short)(ex != null && ex.ExerciseType == 3 ? 3 : 1);
                    Console.WriteLine($"  recognized {found.Value.Number}: PageType={pageType}, Count={found.Value.Count} (device {Str(root, "Device")}, business {Str(root, "BusinessId")})");
                    Json(ctx, new
                    {
                        Number = found.Value.Number, PageType = pageType, Count = found.Value.Count,
                        OCRReadingTime = (string)null, OCRCorrectCount = (int?)null, OCRQuestionCount = (int?)null,
                        OCRStrangeWordCount = (int?)null, StudyScreenshot = (string)null, RawJson = (string)null
                    });
                    break;
                }
            default: Text(ctx, 404, "Not found"); break;
        }
    }

    static void MakeExercise(HttpListenerContext ctx, JsonElement root, string baseUrl, string kind)
    {
        int sid = Int(root, "StudentId");
        if (!students.TryGetValue(sid, out var st)) { Json(ctx, Fail("学生不存在：" + sid)); return; }
        string parameters = Str(root, "ExerciseParametersJson");
        int id = exercises.Count + 1;
        var ex = new Exercise
        {
            Id = id, Number = $"EX{id:D6}", Name = kind, StudentId = sid,
            ExerciseType = (short)Int(root, "ExerciseType"), Pages = PageCount(parameters)
        };
        ex.FileName = ex.Number + ".pdf";
        string text = $"Student {st.Number}  Exercise {ex.Number}  Kind {kind}  Type {ex.ExerciseType}  Params {parameters}";
        Pdf.Write(Path.Combine(dataDir, ex.FileName), ex.Pages, text);
        exercises.Add(ex);
        Console.WriteLine($"  made {ex.Number} ({kind}, {ex.Pages} page(s)) for student {st.Number}");
        Json(ctx, Ok(ExerciseData(st, ex, baseUrl)));
    }

    static object ExerciseData(Student st, Exercise ex, string baseUrl) => new
    {
        StudentId = st.Id, StudentName = st.Name, ExerciseId = ex.Id, ExerciseNumber = ex.Number,
        ExerciseName = ex.Name, Blob = baseUrl + "api/files/" + ex.FileName
    };

    static int PageCount(string parameters)
    {
        try
        {
            var r = JsonDocument.Parse(parameters).RootElement;
            int n = Int(r, "pages");
            return n > 0 ? n : 1;
        }
        catch { return 1; }
    }

    // ---- JSON helpers (case-insensitive reading, default-option writing) ----
    static JsonElement? Get(JsonElement o, string name)
    {
        if (o.ValueKind != JsonValueKind.Object) return null;
        foreach (var p in o.EnumerateObject())
            if (string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase)) return p.Value;
        return null;
    }
    static int Int(JsonElement o, string name)
    {
        var v = Get(o, name);
        if (v?.ValueKind == JsonValueKind.Number && v.Value.TryGetInt32(out int i)) return i;
        if (v?.ValueKind == JsonValueKind.String && int.TryParse(v.Value.GetString(), out i)) return i;
        return 0;
    }
    static string Str(JsonElement o, string name)
    {
        var v = Get(o, name);
        if (v == null || v.Value.ValueKind == JsonValueKind.Null) return null;
        return v.Value.ValueKind == JsonValueKind.String ? v.Value.GetString() : v.Value.GetRawText();
    }

    static object Ok(object data) => new { HasError = false, Msg = "", Data = data, ErrorCode = 0, ExtendData = (object)null };
    static object Fail(string msg) => new { HasError = true, Msg = msg, Data = (object)null, ErrorCode = 1, ExtendData = (object)null };

    static void Json(HttpListenerContext ctx, object value) => Send(ctx, 200, "application/json; charset=utf-8", Encoding.UTF8.GetBytes(JsonSerializer.Serialize(value)));
    static void Text(HttpListenerContext ctx, int status, string text) => Send(ctx, status, "text/plain; charset=utf-8", Encoding.UTF8.GetBytes(text));
    static void Send(HttpListenerContext ctx, int status, string contentType, byte[] bytes)
    {
        ctx.Response.StatusCode = status;
        ctx.Response.ContentType = contentType;
        ctx.Response.ContentLength64 = bytes.Length;
        ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
        ctx.Response.Close();
    }
    static string ContentType(string name)
    {
        switch (Path.GetExtension(name).ToLowerInvariant())
        {
            case ".pdf": return "application/pdf";
            case ".jpg": case ".jpeg": return "image/jpeg";
            case ".png": return "image/png";
            case ".docx": return "application/vnd.openxmlformats-officedocument.wordprocessingml.document";
            default: return "application/octet-stream";
        }
    }
}
