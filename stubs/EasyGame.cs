// Stand-in for the maker's EasyGame framework.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace EasyGame;

/// <summary>
/// Supplies console logging, Newtonsoft JSON helpers, and a SynchronizationContext that runs posted
/// actions one at a time on the thread calling Run, logging thrown exceptions and items slower than
/// the TimeoutCheck limit; LaunchCmdline turns console lines into reflected calls posted there.
/// DataTable loads CSV text, a header line followed by two lines it skips, into static rows keyed
/// by the first column. SensitiveWord matches case-insensitive substrings, Connection writes JSON
/// notify lines to its writers and ignores write failures, and ServiceStub calls an interface
/// method by name with the caller as first argument and the rest from a JSON array, unwrapping a
/// Task's result.
/// </summary>
public static class Log
{
    static void Write(string level, string format, object[] args) => Console.WriteLine("[" + level + "] " + (args == null || args.Length == 0 ? format : string.Format(format, args)));
    public static void Debug(string format, params object[] args) => Write("Debug", format, args);
    public static void Info(string format, params object[] args) => Write("Info", format, args);
    public static void Warning(string format, params object[] args) => Write("Warning", format, args);
    public static void Error(string format, params object[] args) => Write("Error", format, args);
    public static void Fatal(string format, params object[] args) => Write("Fatal", format, args);
}

public static class JSON
{
    public static T Parse<T>(string s) => JsonConvert.DeserializeObject<T>(s);
    public static string Serialize(object o) => JsonConvert.SerializeObject(o);
}

public class ServiceException : Exception
{
    public int Code;
    public ServiceException(int code, string message) : base(message) { Code = code; }
}

public class ServiceContext : SynchronizationContext
{
    public static ServiceContext Instance;
    BlockingCollection<Action> queue = new BlockingCollection<Action>();
    bool exit;
    int timeout;

    public ServiceContext() { Instance = this; }
    public override void Post(SendOrPostCallback d, object state) => queue.Add(() => d(state));
    public void Exit() => Post(_ => exit = true, null);
    public Task Delay(int ms) => Task.Delay(ms);
    public void TimeoutCheck(int ms) { timeout = ms; }

    public void Run()
    {
        SetSynchronizationContext(this);
        for (exit = false; !exit;)
        {
            var item = queue.Take();
            long t0 = Environment.TickCount64;
            try { item(); }
            catch (Exception e) { Log.Error("{0}\n{1}", e.Message, e.StackTrace); }
            if (timeout > 0 && Environment.TickCount64 - t0 > timeout)
                Log.Warning("a posted item ran {0} ms", Environment.TickCount64 - t0);
        }
    }

    public void LaunchCmdline(Type iface, object target)
    {
        new Thread(() =>
        {
            for (string line; (line = Console.ReadLine()) != null;)
            {
                var words = Regex.Matches(line, "\"([^\"]*)\"|(\\S+)").Select(m => m.Groups[1].Success ? m.Groups[1].Value : m.Value).ToList();
                if (words.Count > 0)
                    Post(_ => Command(iface.GetMethod(words[0]), target, words), null);
            }
            Exit();
        }) { IsBackground = true }.Start();
    }

    static async void Command(MethodInfo m, object target, List<string> words)
    {
        try
        {
            var ps = m?.GetParameters() ?? throw new ArgumentException("unknown command");
            var args = ps.Select((p, i) => Convert.ChangeType(words[i + 1], p.ParameterType, CultureInfo.InvariantCulture)).ToArray();
            if (m.Invoke(target, BindingFlags.DoNotWrapExceptions, null, args, null) is Task t)
                await t;
        }
        catch (Exception e) { Log.Error("{0}: {1}\n{2}", words[0], e.Message, e.StackTrace); }
    }
}

public static class DataTable<T> where T : new()
{
    static Dictionary<int, T> rows = new Dictionary<int, T>();
    public static List<T> All { get; private set; } = new List<T>();
    public static T Get(int id) => rows.GetValueOrDefault(id);

    public static void LoadFromCSV(string path, string name, char sep, char arraySep) =>
        LoadFromCsvData(File.ReadAllText(Path.Combine(path, (name ?? typeof(T).Name) + ".csv")), sep, arraySep);

    public static void LoadFromCsvData(string content, char sep, char arraySep)
    {
        var lines = content.Split('\n').Select(l => l.TrimEnd('\r')).ToList();
        var fields = lines[0].Split(sep).Select(n => typeof(T).GetField(n.Trim())).ToArray();
        All = new List<T>();
        rows = new Dictionary<int, T>();
        foreach (var cells in lines.Skip(3).Where(l => l.Trim().Length > 0).Select(l => l.Split(sep)))
        {
            T row = new T();
            for (int i = 0; i < fields.Length && i < cells.Length; i++)
                fields[i]?.SetValue(row, Value(fields[i].FieldType, cells[i].Trim(), arraySep));
            All.Add(row);
            rows[int.Parse(cells[0])] = row;
        }
    }

    static object Value(Type t, string s, char arraySep)
    {
        if (t == typeof(string))
            return s;
        if (t == typeof(List<int>))
            return s.Split(arraySep, StringSplitOptions.RemoveEmptyEntries).Select(int.Parse).ToList();
        if (t == typeof(List<string>))
            return s.Split(arraySep, StringSplitOptions.RemoveEmptyEntries).ToList();
        if (s.Length == 0)
            return Activator.CreateInstance(t);
        return Convert.ChangeType(s, t, CultureInfo.InvariantCulture);
    }
}

public static class SensitiveWord
{
    static List<string> words = new List<string>();
    public static void InitWordFilter(string path, string file) => words = File.ReadAllLines(Path.Combine(path, file)).Select(w => w.Trim()).Where(w => w.Length > 0).ToList();
    public static bool Contains(string text) => text != null && words.Any(w => text.Contains(w, StringComparison.OrdinalIgnoreCase));
}

public class Connection
{
    public readonly List<TextWriter> Writers;
    public Connection(params TextWriter[] writers) { Writers = writers.ToList(); }

    public void Notify(string name, params object[] args)
    {
        string line = JsonConvert.SerializeObject(new { notify = name, args });
        foreach (var w in Writers)
        {
            try { w.WriteLine(line); }
            catch (Exception) { }
        }
    }
}

public class ServiceStub
{
    Type iface;
    object impl;
    public string Name => iface.Name.Replace("Impl", "");
    public ServiceStub(Type iface, object impl) { this.iface = iface; this.impl = impl; }

    public async Task<object> Call(object user, string method, string jsonArgs)
    {
        var m = iface.GetMethod(method) ?? throw new ServiceException(-1, "unknown method " + Name + "." + method);
        var ps = m.GetParameters();
        var json = string.IsNullOrWhiteSpace(jsonArgs) ? new JArray() : JArray.Parse(jsonArgs);
        var args = ps.Select((p, i) => i == 0 ? user : json[i - 1].ToObject(p.ParameterType)).ToArray();
        object r = m.Invoke(impl, BindingFlags.DoNotWrapExceptions, null, args, null);
        if (!(r is Task t))
            return r;
        await t;
        return m.ReturnType.IsGenericType ? m.ReturnType.GetProperty("Result").GetValue(t) : null;
    }
}
