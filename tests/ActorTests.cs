/*
 * Covers actor growth, equipment and team formations, each test through its own Client. xUnit
 * makes a new instance of this class for every test and disposes it afterwards, so every test gets
 * a fresh player and a socket that is closed when the test ends. Items are granted straight on the
 * service context through Server.Run. The numbers that the calls return are then compared with
 * fixed values.
 */
using System.Linq;
using BelnoLor;
using EasyGame;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests;

public class ActorTests : System.IDisposable
{
    Client c = new();
    /// <summary>
    /// C prefixes the interface name, so tests pass only the method name and its arguments; No
    /// passes only if the call comes back as a server error answer.
    /// </summary>
    JToken C(string m, params object[] a) => c.Call("IGameService." + m, a);
    void No(string m, params object[] a) => Assert.Throws<ServiceException>(() => C(m, a));
    public void Dispose() => c.Dispose();

    [Fact]
    public void ActorGrowth()
    {
        // The reward changes the player object directly, so it goes through Server.Run to run on
        // the service loop rather than on the test thread.
        Server.Run(() => c.Player.Reward("3:100|1001:1"));
        C("ActorUpgrade", 1);
        C("ActorUpgradeRank", 1);
        var r = C("SkillsUpgrade", 1, 0);
        // The expected fight and money values depend on the data folder that the service loads, so
        // changing those tables changes these numbers.
        Assert.Equal("190 850", $"{r["actor"]["fight"]} {r["info"]["money"]}");
        Assert.Empty(c.Player.Items);
        Assert.Contains(C("GetRankList", 1), x => $"{x["player"]["info"]["name"]}{x["value"]}" == c.Name + 190);
        No("ActorUpgrade", 1);
        No("ActorUpgrade", 9);
    }

    [Fact]
    public void Equips()
    {
        Server.Run(() => c.Player.Reward("3:100|2001:1|2002:1|2003:1"));
        C("EquipInlay", 1, 3);
        C("EquipInlay", 1, 2);
        C("AutoEquip", 1);
        var r = C("EquipUpgrade", 1);
        Assert.Equal("2002:2 2003:2 210 900", string.Join(" ", r["equips"].Select(x => $"{x["classId"]}:{x["level"]}")) + $" {r["actor"]["fight"]} {r["info"]["money"]}");
    }

    [Fact]
    public void TeamFormations()
    {
        C("SetTeamMember", 2, 1);
        C("FormationUse", 1);
        C("FormationUpgrade", 1);
        C("FormationUpgrade", 1);
        // Two upgrades of formation 1 succeed and the third must be refused.
        No("FormationUpgrade", 1);
        C("FormationExchange", 1, 0, 4);
        // Loads the stored player on the service loop, so the formations can be checked both as
        // the service holds them and as GetFormations serves them.
        var p = Server.Run(() => ((IBelnoLorService)Server.Service).LoadPlayer(c.Key));
        var f = p.GetFormations();
        Assert.Equal("2 1 {\"id\":2,\"level\":3,\"positions\":[4,1,2,3,0]}", $"{p.Actors[0].teamIdx} {f.use} " + JSON.Serialize(f.formations[1]));
        // ToString(0) is Formatting.None, so both sides are compact JSON and can be compared as
        // plain strings.
        Assert.Equal(JSON.Serialize(f), C("GetFormations").ToString(0));
    }
}
