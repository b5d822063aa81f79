/*
 * Covers role creation and renaming, an order row that credits gem, chat between two players, and
 * the daily reset with energy refill. Service-side changes to players run through Server.Run; the
 * order case waits for the service to pick up the row.
 */
using System;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;
using static Xunit.Assert;
using E = EasyGame.ServiceException;

namespace Tests;

public class PlayerTests
{
    Client c = new();
    JToken G(string m, params object[] a) => c.Call("IGameService." + m, a);

    [Fact]
    public void RoleAndRename()
    {
        // b connects without a role, so CreateRole can be tried with a name that is taken and with
        // the name GM; both must be refused.
        var b = new Client(false);
        foreach (var n in new[] { c.Name, "GM" })
            Throws<E>(() => b.Call("IGameService.CreateRole", n, 1));
        // c already made its role in the Client constructor, so a second one is refused.
        Throws<E>(() => G("CreateRole", "X", 1));
        G("Rename", "R" + c.Name);
        Server.Run(() => c.Player.Pay(0, 350));
        // After the Pay call a second rename is refused, and Login still shows the first new name.
        Throws<E>(() => G("Rename", "S"));
        Equal("R" + c.Name, (string)G("Login")["name"]);
        Equal(50, (int)G("Login")["gem"]);
    }

    [Fact]
    public void OrderRowPaysGem()
    {
        // The order row is written straight to the database. Login is then polled for up to 60
        // tries of 100 ms until gem moves away from 500, since the service credits orders on its
        // own schedule.
        Server.Sql("INSERT INTO t_order VALUES (0,1,@p0,'o',60,0)", c.Key.pid);
        for (int n = 0; (int)G("Login")["gem"] == 500 && n < 60; n++)
            Thread.Sleep(100);
        Equal(60, (int)G("Login")["recharge"]);
        Equal(560, (int)G("Login")["gem"]);
    }

    [Fact]
    public void Chat()
    {
        var b = new Client();
        JToken M(Client x, string m, params object[] a) => x.Call("IMessengerService." + m, a);
        M(c, "JoinChannel", "c");
        M(b, "JoinChannel", "c");
        M(c, "SendMessage", "c", "hi");
        // Next reads the notify pushed to b by c's message and takes the sender from its second
        // argument.
        Equal(c.Name, (string)b.Next()["args"][1]["sender"]["name"]);
        Equal("hi", (string)M(b, "GetMessages", "c", 5)[0]["content"]);
        M(b, "LeaveChannel", "c");
    }

    [Fact]
    public void DailyResetAndEnergy()
    {
        var p = c.Player;
        G("SoloInstanceBegin", 1);
        // All of this runs in one posted item, so no call from a client can come in between the
        // reset, the reward and the two updates.
        Server.Run(() => { p.NewDayReset(DateTime.Now); p.Reward("4:49"); p.OnUpdate(); p.OnUpdate(); });
        Equal(0, (int)G("GetInstanceList", 1)[0]["count"]);
        Equal(100, (int)G("Login")["energy"]);
    }
}
