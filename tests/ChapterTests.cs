/*
 * Tests chapter battles and quest rewards, trustee output, daily solo-instance limits and team
 * rooms. Player state is changed on the service loop to reach cases that would otherwise take real
 * time or many calls. Fails accepts any exception, not only ServiceException.
 */
using System;
using System.Reflection;
using BelnoLor;
using Newtonsoft.Json.Linq;
using Server.Protocol;
using Xunit;

namespace Tests;

public class ChapterTests
{
    static JToken G(Client c, string m, params object[] a) => c.Call("IGameService." + m, a);
    static void Fails(Client c, string m, params object[] a) => Assert.ThrowsAny<Exception>(() => G(c, m, a));

    [Fact]
    public void Chapters()
    {
        using var c = new Client();
        Fails(c, "BattleEnd", true);
        // The first of the four battles ends with false and the other three end with true. The
        // earlier BattleEnd without a BattleBegin must fail.
        for (int i = 0; i < 4; ++i) { G(c, "BattleBegin"); G(c, "BattleEnd", i > 0); }
        G(c, "GetQuestReward");
        Assert.Equal(3, (int)G(c, "GetQuestReward")["taskId"]);
        Fails(c, "GetQuestReward");
        // (BindingFlags)36 is Instance (4) plus NonPublic (32). It reaches the private state field
        // so the trustee time can be moved ten minutes back before the trustee output is claimed.
        Server.Run(() => ((PlayerState)typeof(BelnoLorPlayer).GetField("state", (BindingFlags)36).GetValue(c.Player)).trustee -= TimeSpan.FromMinutes(10));
        G(c, "GetTrusteeOutput");
        G(c, "GetTrusteeOutput");
        var p = G(c, "Login");
        // The checks are the chapter reached, the money and the energy after the battles, the
        // quest rewards and the trustee claims.
        Assert.Equal("2 1490 39", $"{p["extra"]["chapterId"]} {p["money"]} {p["energy"]}");
        Assert.Contains(c.Name, G(c, "GetRankList", 2).ToString());
        // Energy is set on the service loop so that the next BattleBegin is refused.
        Server.Run(() => ((PlayerInfo)c.Player.Info).energy = 4);
        Fails(c, "BattleBegin");
    }

    [Fact]
    public void Instances()
    {
        using var c = new Client();
        for (int i = 0; i < 3; ++i) G(c, "SoloInstanceBegin", 1);
        Fails(c, "SoloInstanceBegin", 1);
        // Three SoloInstanceBegin calls on instance 1 pass and the fourth fails; NewDayReset on
        // the loop allows one more.
        Server.Run(() => c.Player.NewDayReset(DateTime.Now));
        G(c, "SoloInstanceBegin", 1);
    }

    [Fact]
    public void TeamRooms()
    {
        using Client a = new Client(), b = new Client(), d = new Client();
        // a opens a room for instance 3 and b joins it, so b sees a second member. d is then
        // expected to get a room with only itself in it.
        G(a, "TeamInstanceEnter", 3);
        Assert.NotNull(G(b, "TeamInstanceEnter", 3)["members"][1]);
        var r = G(d, "TeamInstanceEnter", 3);
        Assert.Single(r["members"]);
        foreach (var p in new[] { a, b, d }) G(p, "TeamInstanceLeave");
        Assert.Null(b.Player.Room);
        // Once all three have left, entering again gives a room whose id is greater than the last
        // one.
        Assert.True((int)G(a, "TeamInstanceEnter", 3)["id"] > (int)r["id"]);
    }
}
