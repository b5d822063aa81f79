/*
 * Starts the service once per test run and drives it over TCP, as its own program does. The static
 * constructor finds the folder with data/constant.json, points the MySQL helper at the database
 * and empties the game tables. It then starts the ServiceContext loop on a background thread and
 * runs Load, ConnectServiceManager and Launch on it. A Client sends its player key as the first
 * line and then one line per call, reading answer lines until a result or an error arrives.
 * Server.Run lets tests change service state on the same loop and blocks until that is done.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Backend;
using BelnoLor;
using EasyGame;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Tests
{
    /// <summary>
    /// The service as Program starts it: a ServiceContext thread, then Load, ConnectServiceManager and Launch.
    /// </summary>
    static class Server
    {
        /// <summary>
        /// The port comes from the process id, so a pid of 12345 gives 19000 + 345 = 19345; it
        /// always falls between 19000 and 19999.
        /// </summary>
        public static readonly int Port = 19000 + Environment.ProcessId % 1000;
        /// <summary>
        /// The environment variable BELNOLOR_DB replaces the local default connection string.
        /// </summary>
        public static readonly string Db = Environment.GetEnvironmentVariable("BELNOLOR_DB") ?? "Server=localhost;User ID=belnolor;Password=belnolor;Database=belnolor";
        public static readonly string Root;
        public static readonly PribeFen Service;
        public static ICmdLine Cmd { get { return Service; } }
        /// <summary>
        /// Creating the context sets ServiceContext.Instance, which the service reads as its
        /// Context. Field initializers run before the static constructor body, so it exists before
        /// the loop thread starts.
        /// </summary>
        static readonly ServiceContext context = new ServiceContext();

        static Server()
        {
            // Climbs one parent folder at a time from the test output folder. If the file-system
            // root is reached without finding the file, Path.Combine gets null and throws, so the
            // type initializer fails.
            for (Root = AppContext.BaseDirectory; !File.Exists(Path.Combine(Root, "data", "constant.json")); Root = Path.GetDirectoryName(Root)) { }
            Game.DatabaseMysql.Initialize(Db);
            // Tables are emptied only here, once per run, so the tests in a run share rows and
            // tell their players apart by pid alone.
            foreach (var table in new[] { "t_player", "t_rank", "t_order", "t_mail", "t_guild", "t_activities" })
                Sql("DELETE FROM " + table);
            ICmdLine cmd = Service = new PribeFen();
            // The posted lambda uses these locals and never Server's own static fields. Reading
            // those from the loop thread would block on this still-running static constructor,
            // which is itself waiting in Run, and both threads would hang.
            string data = Path.Combine(Root, "data"), db = Db;
            int port = Port;
            // The loop must be running before Run posts to it, because Run blocks until the item
            // has run. As a background thread, it does not keep the test host alive.
            new Thread(context.Run) { IsBackground = true }.Start();
            // Blocks until Launch has finished, so the agent port is listening before any Client
            // connects.
            Run(async () =>
            {
                cmd.Load(data);
                await cmd.ConnectServiceManager("127.0.0.1", port, "s1");
                await cmd.Launch(db);
                return 0;
            });
        }

        /// <summary>
        /// Blocks on the async helper, so a database error arrives wrapped in an
        /// AggregateException; the same holds for Query through Result.
        /// </summary>
        public static void Sql(string sql, params object[] args) { Game.DatabaseMysql.ExecuteSQLAsync(sql, args).Wait(); }

        public static List<T> Query<T>(string sql, params object[] args) where T : new() { return Game.DatabaseMysql.QueryObjectsAsync<T>(sql, args).Result; }

        /// <summary>
        /// Runs f on the service's context, as the agent and the commands do, and waits for it.
        /// </summary>
        public static T Run<T>(Func<Task<T>> f)
        {
            var done = new TaskCompletionSource<T>();
            // The async lambda runs as an async void callback on the loop. Its awaits resume on
            // the same context, because Run made it current, and any exception goes to done
            // instead of the loop's error log.
            context.Post(async _ =>
            {
                try { done.SetResult(await f()); }
                catch (Exception e) { done.SetException(e); }
            }, null);
            // GetResult rethrows the original exception without an AggregateException around it.
            // Calling Run from code that is already on the loop would block the loop waiting for
            // its own queue.
            return done.Task.GetAwaiter().GetResult();
        }

        /// <summary>
        /// Wraps an action so it can reuse the blocking Run; the 0 is thrown away.
        /// </summary>
        public static void Run(Action f) { Run(() => { f(); return Task.FromResult(0); }); }
    }

    /// <summary>
    /// A game client on the agent: first line its player key, then one call a line.
    /// </summary>
    class Client : IDisposable
    {
        /// <summary>
        /// A counter shared by every Client in the run, so pids start at 1 and never repeat, and
        /// each test's players stay apart in the shared tables.
        /// </summary>
        static int lastPid;
        public readonly PlayerKey Key;
        public readonly string Name;
        public readonly List<JObject> Notifies = new List<JObject>();
        readonly TcpClient tcp;
        readonly StreamReader reader;
        readonly StreamWriter writer;

        public Client(bool createRole = true)
        {
            // Touches Server first, so the static constructor has launched the service before the
            // key is made and the socket opens.
            var _ = Server.Service;
            Key = new PlayerKey(1, Interlocked.Increment(ref lastPid));
            Name = "P" + Key.pid;
            tcp = new TcpClient("127.0.0.1", Server.Port);
            reader = new StreamReader(tcp.GetStream());
            writer = new StreamWriter(tcp.GetStream()) { AutoFlush = true };
            // The key goes out as a long. The agent loads a user only if the first line parses as
            // a long, and treats the connection as a player from then on.
            writer.WriteLine((long)Key);
            // Passing false leaves the player without a role, so role creation itself can be
            // tested.
            if (createRole)
                Call("IGameService.CreateRole", Name, 1);
        }

        /// <summary>
        /// Reads the player object straight from the service, not through the socket, so tests that
        /// change it wrap the change in Server.Run.
        /// </summary>
        public BelnoLorPlayer Player { get { return BelnoLorPlayer.GetPlayer(Key); } }

        public JToken Call(string method, params object[] args)
        {
            // Arguments go out as one JSON array. The server fills each parameter after the user
            // from that array in order, so their count and order must match the method.
            writer.WriteLine(method + " " + JsonConvert.SerializeObject(args));
            for (;;)
            {
                // Notify lines that arrive before the answer are kept in Notifies and skipped. An
                // error answer becomes a ServiceException with the server's code, so tests can
                // expect it with Assert.Throws.
                var answer = JObject.Parse(reader.ReadLine());
                if (answer["notify"] != null)
                    Notifies.Add(answer);
                else if (answer["error"] != null)
                    throw new ServiceException((int)answer["error"], (string)answer["message"]);
                else
                    return answer["result"];
            }
        }

        /// <summary>
        /// Waits for a notify line that comes without a call.
        /// </summary>
        public JObject Next()
        {
            // The 10 second receive timeout makes a missing notify fail with an IOException
            // instead of hanging; it stays set for later calls too. Only new lines are read here,
            // so a notify that Call has already stored in Notifies is not returned.
            tcp.ReceiveTimeout = 10000;
            return JObject.Parse(reader.ReadLine());
        }

        /// <summary>
        /// Closing the socket ends the agent's read loop for this connection, and the user is then
        /// removed from the joined users.
        /// </summary>
        public void Dispose() { tcp.Dispose(); }
    }
}
