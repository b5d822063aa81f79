// Stand-in for the maker's Game framework: service base, users, agent, service manager, MySQL helper.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using EasyGame;
using MySqlConnector;

namespace Game;

public enum ServiceStatus { Loading, Opened }

public class AgentInfo { public string host; public int port; }

public class ServiceInfo { public string CustomInfo; }

public class User
{
    static Dictionary<int, User> users = new Dictionary<int, User>();
    public User(int uid) { ID = uid; }
    public int ID { get; protected set; }
    public Connection Connection { get; set; }
    public static IEnumerable<User> AllUsers => users.Values.ToList();
    public static Connection Multicast(List<int> uids) => new Connection(uids.Where(users.ContainsKey).SelectMany(u => users[u].Connection.Writers).ToArray());

    internal static void Join(User user, bool join)
    {
        foreach (var uid in users.Where(e => e.Value == user).Select(e => e.Key).ToList())
            users.Remove(uid);
        if (join)
            users[user.ID] = user;
    }
}

public static class DatabaseMysql
{
    static string connectionString;
    public static void Initialize(string connection) { connectionString = connection; }

    static async Task<T> Run<T>(string sql, object[] args, Func<MySqlCommand, Task<T>> f)
    {
        using (var conn = new MySqlConnection(connectionString))
        {
            await conn.OpenAsync().ConfigureAwait(false);
            var cmd = new MySqlCommand(sql, conn);
            for (int i = 0; i < args.Length; i++)
                cmd.Parameters.AddWithValue("@p" + i, args[i]);
            return await f(cmd).ConfigureAwait(false);
        }
    }

    public static Task<int> ExecuteSQLAsync(string sql, params object[] args) => Run(sql, args, c => c.ExecuteNonQueryAsync());

    public static Task<long> InsertAsync(string sql, params object[] args) => Run(sql, args, async c => { await c.ExecuteNonQueryAsync().ConfigureAwait(false); return c.LastInsertedId; });

    public static Task<List<T>> QueryObjectsAsync<T>(string sql, params object[] args) where T : new() => Run(sql, args, async c =>
    {
        var list = new List<T>();
        using (var r = await c.ExecuteReaderAsync().ConfigureAwait(false))
        {
            while (await r.ReadAsync().ConfigureAwait(false))
            {
                object o = new T();
                for (int i = 0; i < r.FieldCount; i++)
                {
                    var f = typeof(T).GetField(r.GetName(i));
                    if (f != null && !r.IsDBNull(i))
                        f.SetValue(o, f.FieldType.IsEnum ? Enum.ToObject(f.FieldType, r.GetValue(i)) : Convert.ChangeType(r.GetValue(i), f.FieldType));
                }
                list.Add((T)o);
            }
        }
        return list;
    });
}

public class ServiceManager
{
    internal AgentInfo agent;
    public Task<List<ServiceInfo>> GetServicesInfo(string type) => Task.FromResult(type == "Agent" && agent != null
        ? new List<ServiceInfo> { new ServiceInfo { CustomInfo = JSON.Serialize(agent) } } : new List<ServiceInfo>());
}

public abstract class GameServiceBase
{
    protected string serivcePath;
    public string Name => serivcePath;
    public ServiceContext Context => ServiceContext.Instance;
    public static Backend.DataStorage DataStorage;
    public ServiceStatus Status { get; private set; }
    public ServiceManager ServiceManager { get; } = new ServiceManager();
    Dictionary<string, ServiceStub> stubs = new Dictionary<string, ServiceStub>();
    TcpListener listener;
    int lastUid;

    protected void AddServiceStub(ServiceStub stub) { stubs[stub.Name] = stub; }
    protected virtual Task<User> LoadUser(int uid, long playerKey) => Task.FromResult(new User(uid));
    protected virtual void OnServiceBroadcastMessage(string sender, string subject, string body) => Log.Info("broadcast from {0}: {1} {2}", sender, subject, body);
    public void Close() => listener?.Stop();

    protected void UpdateStatus(ServiceStatus s)
    {
        Status = s;
        Log.Info("service {0} {1}", Name, s);
    }

    protected Task ConnectServiceManager(string uri, int port, string sessionId)
    {
        ServiceManager.agent = new AgentInfo { host = uri, port = port };
        return Task.CompletedTask;
    }

    protected Task ConnectDataStorage(string name, string password, Backend.IDataStorageNotify notify, string service)
    {
        DataStorage = new Backend.DataStorage(notify);
        DataStorage.StartPolling();
        return Task.CompletedTask;
    }

    protected void ConnectAgent(AgentInfo info)
    {
        listener = new TcpListener(IPAddress.Parse(info.host), info.port);
        listener.Start();
        Accept(listener);
    }

    async void Accept(TcpListener l)
    {
        try
        {
            while (true)
                Serve(await l.AcceptTcpClientAsync());
        }
        catch (ObjectDisposedException) { }
        catch (SocketException) { }
    }

    async void Serve(TcpClient client)
    {
        User user = null;
        Connection conn = null;
        try
        {
            using (client)
            {
                var reader = new StreamReader(client.GetStream());
                var writer = new StreamWriter(client.GetStream()) { AutoFlush = true, NewLine = "\n" };
                string line = await reader.ReadLineAsync();
                if (long.TryParse(line, out long key))
                {
                    user = await LoadUser(++lastUid, key);
                    user.Connection = conn = new Connection(writer);
                    User.Join(user, true);
                    line = await reader.ReadLineAsync();
                }
                for (; line != null; line = await reader.ReadLineAsync())
                {
                    var w = line.Trim().Split(' ', 2);
                    if (user != null && w[0].Length > 0)
                        writer.WriteLine(await Answer(user, w));
                    else if (w[0].Length > 0)
                        OnServiceBroadcastMessage("ServiceManager", w[0], w.Length > 1 ? w[1] : "");
                }
            }
        }
        catch (IOException) { }
        catch (Exception e) { Log.Error("{0}\n{1}", e.Message, e.StackTrace); }
        finally
        {
            if (user != null && user.Connection == conn)
                User.Join(user, false);
        }
    }

    async Task<string> Answer(User user, string[] call)
    {
        try
        {
            int dot = call[0].LastIndexOf('.');
            if (dot < 0 || !stubs.TryGetValue(call[0].Substring(0, dot), out var stub))
                throw new ServiceException(-1, "unknown service " + call[0]);
            return JSON.Serialize(new { result = await stub.Call(user, call[0].Substring(dot + 1), call.Length > 1 ? call[1] : null) });
        }
        catch (Exception e)
        {
            return JSON.Serialize(new { error = (e as ServiceException)?.Code ?? -1, message = e.Message });
        }
    }
}
