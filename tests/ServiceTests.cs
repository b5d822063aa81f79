/*
 * Integration tests drive the game server through the shared Server helper and Client connections.
 * Admin commands run through Server.Run, and the tests check their effects from a client's point
 * of view. Tests share one server, so each check is tied to its own client's pid or its own
 * temporary directory.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using BelnoLor;
using EasyGame;
using Game;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    public class ServiceTests
    {
        [Fact]
        public void LoadReadsTablesWordsAndRobots()
        {
            var _ = Server.Service;
            Assert.Equal(new[] { 101, 102, 103 }, DataTable<BattleChapterData>.Get(1).levels);
            Assert.Equal("2001:1", DataTable<GashaponData>.Get(1).pool[2]);
            Assert.Equal("05:00:00", Constant.Instance.每日重置时间);
            Assert.True(SensitiveWord.Contains("我是管理员"));
            Assert.Equal(DataTable<RobotData>.All.Count, BelnoLorPlayer.GetRobots().Count);
        }

        [Fact]
        public void LaunchOpensTheAgent()
        {
            Assert.Equal(ServiceStatus.Opened, Server.Service.Status);
            using (var client = new Client(false))
                Assert.Null((string)client.Call("IGameService.Login")["name"]);
        }

        [Fact]
        public void SaveConstantWritesClientFieldsApart()
        {
            // Saves the working directory so it can be restored. The data subfolder is created
            // first because both output files are read from there.
            string dir = Directory.CreateTempSubdirectory().FullName, cwd = Directory.GetCurrentDirectory();
            Directory.CreateDirectory(Path.Combine(dir, "data"));
            try
            {
                // SaveConstant runs with the temp directory as working directory, and finally
                // restores the old one even if it throws.
                Directory.SetCurrentDirectory(dir);
                Server.Run(() => Server.Cmd.SaveConstant());
            }
            finally { Directory.SetCurrentDirectory(cwd); }
            var server = JObject.Parse(File.ReadAllText(Path.Combine(dir, "data", "constant.json")));
            var client = JObject.Parse(File.ReadAllText(Path.Combine(dir, "data", "constant_client.json")));
            Assert.Equal("05:00:00", (string)server["每日重置时间"]);
            Assert.Equal(100, (int)client["体力上限"]);
            // The reset time is written to the server file but must not appear in the client file.
            Assert.Null(client["每日重置时间"]);
        }

        [Fact]
        public void SendMailReachesKnownPlayersOnly()
        {
            using (var client = new Client())
            {
                // ContinueWith runs whether the send succeeded or faulted, so a failed send to
                // unknown pid 99999 does not throw through Server.Run.
                Server.Run(() => Server.Cmd.SendMail(1, client.Key.pid, "5:2").ContinueWith(t => 0));
                Server.Run(() => Server.Cmd.SendMail(1, 99999, "5:2").ContinueWith(t => 0));
                Assert.Equal("5:2", (string)client.Call("IGameService.GetMails")[0]["items"]);
                Assert.Equal("OnNewMail", (string)client.Notifies.Single()["notify"]);
                // Converts the sid 1, pid 99999 key to long to query receivers, and expects no
                // mail row.
                Assert.Empty(Server.Query<global::Server.Protocol.MailInfoData>("SELECT id FROM t_mail WHERE receiver=@p0", (long)new Backend.PlayerKey(1, 99999)));
            }
        }

        [Fact]
        public void TestCommandRuns()
        {
            Server.Run(() => Server.Cmd.test().ContinueWith(t => t.Exception == null));
        }

        [Fact]
        public void RechargeBroadcastReachesThePlayer()
        {
            using (var client = new Client())
            {
                // Seeds a pending order with money 60 and state 0 for the recharge command to
                // settle.
                Server.Sql("INSERT INTO t_order (sid, pid, orderid, money, state) VALUES (1, @p0, 'b1', 60, 0)", client.Key.pid);
                using (var manager = new TcpClient("127.0.0.1", Server.Port))
                using (var writer = new StreamWriter(manager.GetStream()) { AutoFlush = true })
                    writer.WriteLine("recharge {\"sid\":1,\"pid\":" + client.Key.pid + ",\"orderid\":\"b1\"}");
                // The TCP command is not awaited, so Login is polled up to 50 times at 100 ms
                // (about five seconds) until recharge is non-zero.
                for (int i = 0; i < 50 && (int)client.Call("IGameService.Login")["recharge"] == 0; ++i)
                    Thread.Sleep(100);
                Assert.Equal(560, (int)client.Call("IGameService.Login")["gem"]);
            }
        }
    }
}
