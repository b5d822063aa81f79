/*
 * Walks guild membership and guild activities through IGuildService calls made by several players.
 * The tests cover creation with a duplicate name, applications and approval or rejection,
 * appointment rights, the notice and declaration, and lobby presence. They also cover lucky bags,
 * guild tasks and the contribution that is saved in t_guild.
 */
using System.Linq;
using BelnoLor;
using EasyGame;
using Newtonsoft.Json.Linq;
using Xunit;
namespace Tests;

public class GuildTests
{
    static JToken G(Client c, string m, params object[] a) => c.Call("IGuildService." + m, a);
    static void No(Client c, string m, params object[] a) => Assert.Throws<ServiceException>(() => G(c, m, a));

    [Fact]
    public void Members()
    {
        Client a = new Client(), b = new Client(), c = new Client();
        // A second guild with the same name must be refused, even for another player.
        var n = "G" + a.Name; var id = G(a, "Create", n, 1, "")["id"]; No(c, "Create", n, 1, "");
        // Rank list 4 must list the new guild under its name, with the creator's pid in the id.
        Assert.Contains(a.Call("IGameService.GetRankList", 4), e => (string)e["player"]["info"]["name"] == n && (int)e["player"]["info"]["id"]["pid"] == a.Key.pid);
        G(a, "SetGuildJoinType", 1); G(b, "Apply", id); G(c, "Apply", id);
        G(a, "ApproveApply", b.Key); G(a, "RejectApply", c.Key);
        // The rejected applicant still has no guild, so GetGuild returns null.
        Assert.Null((string)G(c, "GetGuild"));
        // The approved member cannot apply again or set the notice yet, and the creator cannot
        // quit.
        No(b, "Apply", id); No(b, "SetNotice", "x"); No(a, "Quit");
        // After Appoint, b may set the notice that the next check reads together with the
        // declaration.
        G(a, "Appoint", b.Key, 1, "v"); G(b, "SetNotice", "x"); G(a, "Declare", "d");
        var g = G(b, "GetGuild"); Assert.Equal("xd", (string)g["notice"] + g["declare"]);
        // Only b is in the open lobby, so the single lobby member carries the x that b moved to.
        G(b, "OpenGuild"); G(b, "SetPlayerMove", 3, 4); Assert.Equal(3, (int)G(a, "GetGuildLobbyMembers").Single()["x"]);
        G(b, "CloseGuild"); Assert.Empty(G(a, "GetGuildLobbyMembers"));
        G(a, "Kickout", b.Key); Assert.Null((string)G(b, "GetGuild"));
    }

    [Fact]
    public void BagsTasks()
    {
        Client a = new Client(), b = new Client();
        var id = G(a, "Create", "L" + a.Name, 1, "")["id"];
        G(b, "Apply", id); G(a, "BuyLuckyBag", 1); G(b, "GetLuckyBag"); No(b, "GetLuckyBag");
        Assert.Equal(200, (int)a.Call("IGameService.Login")["gem"]); Assert.Equal(520, (int)b.Call("IGameService.Login")["gem"]);
        int k = (int)G(a, "RefreshTasks")["tasks"][0]; G(a, "BeginTask", k); No(a, "FinishTask");
        // Clears the task's begin time on the service loop, so FinishTask, refused just before,
        // now succeeds without waiting.
        Server.Run(() => a.Player.GetGuildTaskData().begin = default); G(a, "FinishTask");
        var t = DataTable<GuildTaskTable>.Get(k); Assert.Equal(t.pop, (int)G(a, "GetGuild")["pop"]);
        // Sleeps so that the guild has been written to t_guild before its stored data is parsed
        // and the member's contribution is compared.
        System.Threading.Thread.Sleep(300); var s = JSON.Parse<Guild.Store>(Server.Query<GuildDataFromDB>("SELECT * FROM t_guild WHERE id=" + id)[0].data);
        Assert.Equal(t.contribution, s.members[0].contribution);
    }
}
