/*
 * Drives activity loading from t_activities. It adds a row, loads the events through the service's
 * private loader, ends that activity, and reloads after the cached events are cleared. The checks
 * cover the state and modify columns of the stored row, the player's event counts, the data table
 * filled from the row content, and an event that appears after UpdateEvent.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Threading;
using Backend;
using BelnoLor;
using EasyGame;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests;

public class EventTests
{
    [Fact]
    public void Activity()
    {
        var f = BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic;
        // LoadAllEvents is private and returns a task, so it is invoked by reflection and awaited
        // through dynamic inside Server.Run, on the service loop.
        Action load = () => Server.Run(async () => { await (dynamic)typeof(PribeFen).GetMethod("LoadAllEvents", f).Invoke(Server.Service, null); return 0; });
        Func<string> row = () => { var r = Server.Query<EventItemData>("SELECT * FROM t_activities")[0]; return $"{r.state} {r.modify}"; };
        // Each content holds three header lines and then one row with the given id. This matches
        // how DataTable.LoadFromCsvData reads field names from the first line and takes data only
        // after three lines.
        Action<int, int> add = (type, rowId) => Server.Sql("INSERT INTO t_activities (sid,type,start,end,content) VALUES (1,@p0,@p1,@p2,@p3)", type, DateTime.Today, DateTime.Now.AddDays(1), $"id\r\nint\r\n编号\r\n{rowId}\r\n");
        using var c = new Client();
        add(1, 1);
        load();
        // After the first load the stored row must read state 1 and modify 0.
        Assert.Equal("1 0", row());
        int id = (int)c.Call("IGameServiceEvent.GetEventInfo")["events"][0]["version"];
        // Sets the player's entry for this event version to 2 through the private state field, so
        // the check after the reload can see whether the counts are cleared.
        Server.Run(() => ((PlayerState)typeof(BelnoLorPlayer).GetField("state", f).GetValue(c.Player)).events[id] = 2);
        // Ends every activity now, so the first row is treated as finished on the next load.
        Server.Sql("UPDATE t_activities SET end=@p0", DateTime.Now);
        add(1, 5);
        ((dynamic)typeof(PribeFen).GetField("_events", f).GetValue(null)).Clear(); // relaunch
        load();
        Assert.Equal("2 0", row());
        Assert.Empty(c.Call("IGameServiceEvent.GetEventInfo")["counts"]);
        // Loading the new row must fill the SevenLoginData table with the id written in its
        // content.
        Assert.NotNull(DataTable<SevenLoginData>.Get(5));
        add(2, 7);
        Server.Run(() => Server.Service.UpdateEvent());
        JToken events = null;
        // Polls for up to 50 tries of 100 ms, because the event added after UpdateEvent shows up
        // in GetEventInfo only later.
        for (int i = 0; i < 50 && (events = c.Call("IGameServiceEvent.GetEventInfo")["events"]).Count() < 2; ++i) Thread.Sleep(100);
        Assert.Equal("5\n 7\n", $"{events[0]["content"]} {events[1]["content"]}");
    }
}
