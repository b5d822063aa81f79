/*
 * Plays one arena scenario with fresh players. It checks the opponent lists, a refused challenge
 * index, a lost and a won challenge, and the limit on how many challenges are allowed. A player
 * row written straight into t_player and given a rank value through the service must then head
 * rank list 0.
 */
using System.Linq;
using EasyGame;
using Xunit;
namespace Tests;

public class ArenaTests
{
    [Fact]
    public void Arena()
    {
        Client a = new Client(); new Client(); new Client();
        var A = (string m, params object[] p) => a.Call("IGameService." + m, p);
        var o = A("GetArenaData")["opponents"].Select(e => e["actors"].Count()).ToArray();
        Assert.True(o[0] > 0 && o[2] == 0);
        Assert.Throws<ServiceException>(() => A("ArenaChallenge", 3));
        // r is the rank after a lost challenge, so the check after the win can require a smaller
        // rank number.
        A("ArenaChallenge", 0); A("ArenaChallengeEnd", false); int r = (int)A("GetArenaData")["rank"];
        A("ArenaChallenge", 1); Assert.Equal(505, (int)A("ArenaChallengeEnd", true)["info"]["gem"]);
        var d = A("GetArenaData"); Assert.True((int)d["rank"] < r);
        Assert.Equal(1010, (int)d["point"]);
        // Two challenges have already been made, so these three bring the count to five, and the
        // sixth must be refused.
        for (int i = 0; i < 3; i++) A("ArenaChallenge", 0);
        Assert.Throws<ServiceException>(() => A("ArenaChallenge", 0));
        // Pid 88888 lies far above the pids that the Client counter hands out in a test run, so
        // this row does not clash with any test player.
        Server.Sql("INSERT INTO t_player VALUES (1,88888,'O','{\"name\":\"O\"}','{\"actors\":\"[]\"}')");
        // SetPlayerRankValue is called on the service loop, so the inserted player enters rank
        // list 0 without ever connecting.
        Server.Run(() => Server.Service.SetPlayerRankValue(1, 88888, 0, 99));
        var l = A("GetRankList", 0).Select(e => (string)e["player"]["info"]["name"]);
        Assert.Equal("O", l.First()); Assert.Contains(a.Name, l);
    }
}
