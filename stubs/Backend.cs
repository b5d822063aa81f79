// Stand-in for the DataStorage server, on MariaDB through Game.DatabaseMysql (tables in stubs/datastorage.sql).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using EasyGame;
using Game;
using Server.Protocol;

namespace Backend;

public struct PlayerKey
{
    public int sid, pid;
    public PlayerKey(long key) { sid = (int)(key >> 32); pid = (int)key; }
    public PlayerKey(int sid, int pid) { this.sid = sid; this.pid = pid; }
    public static implicit operator long(PlayerKey k) => (long)k.sid << 32 | (uint)k.pid;
}

public class PlayerData { public PlayerKey id; public PlayerInfoData info; public Dictionary<string, string> extra; }

public class PlayerInfoData { public string name; public int icon, gender, level, fight, recharge, gem; public long money, exp, energy; }

public class OrderItem { public int id, sid, pid; public string orderid; public int money, state; }

public class EventItemData { public int id, sid, type; public string name; public int sort, p0; public DateTime start, end; public string content; public int modify, state; }

public enum EventState { None, New, End }

public class RankItemData { public int sid, pid, v1, v2, v3, v4, v5, v6, v7, v8, v9, v10; }

public class ActivityData { }

public class SystemNoticeData { }

public interface IDataStorageNotify
{
    void OnActivities(List<ActivityData> newActivities, List<ActivityData> currentActivities, List<ActivityData> endedActivities);
    void OnLoadActivePlayers(List<PlayerData> players);
    void OnPlunder(PlayerData player, int money, long target);
    void OnSystemNotices(List<SystemNoticeData> notices);
    void OnUpdatePlayerRankItemValue(int sid, int pid, int type, int value);
    void OnPlayerRecharge(List<OrderItem> orders);
    void OnPlayerMail(long playerKey);
    void OnPlayersMail(List<long> playerKeys);
}

public class DataStorage
{
    class Row { public int id, sid, pid; public long receiver; public string info, extra; }

    IDataStorageNotify notify;
    Task last = Task.CompletedTask;
    HashSet<long> toldOrders = new HashSet<long>(), ownMails = new HashSet<long>();
    long lastMail;

    public DataStorage(IDataStorageNotify notify) { this.notify = notify; }

    // each operation starts when all asked before it have ended
    Task<T> Queue<T>(Func<Task<T>> op) => (Task<T>)(last = last.ContinueWith(_ => op()).Unwrap());

    Task<int> Execute(string sql, params object[] args) => Queue(() => DatabaseMysql.ExecuteSQLAsync(sql, args));

    Task<List<T>> Query<T>(string sql, params object[] args) where T : new() => Queue(() => DatabaseMysql.QueryObjectsAsync<T>(sql, args));

    public Task<PlayerData> LoadPlayer(long key) => QueryPlayer(key, null);

    public async Task<PlayerData> QueryPlayer(long key, string name)
    {
        var k = new PlayerKey(key);
        var rows = await Query<Row>("select * from t_player where " + (name != null ? "name=@p2 limit 1" : "sid=@p0 and pid=@p1"), k.sid, k.pid, name);
        return rows.Select(r => new PlayerData { id = new PlayerKey(r.sid, r.pid), info = JSON.Parse<PlayerInfoData>(r.info), extra = JSON.Parse<Dictionary<string, string>>(r.extra) }).FirstOrDefault();
    }

    public Task SavePlayer(PlayerData p) => Execute("replace into t_player values(@p0,@p1,@p2,@p3,@p4)", p.id.sid, p.id.pid, p.info.name, JSON.Serialize(p.info), JSON.Serialize(p.extra));

    public Task<List<RankItemData>> LoadPlayerRankData(int sid) => Query<RankItemData>("select * from t_rank where sid=@p0", sid);

    // Tells before the write ends, so that no older value comes back after a newer one was set.
    public Task UpdatePlayerRankItemValue(int sid, int pid, int column, int value)
    {
        notify.OnUpdatePlayerRankItemValue(sid, pid, column, value);
        return Execute(string.Format("insert into t_rank(sid,pid,v{0}) values(@p0,@p1,@p2) on duplicate key update v{0}=@p2", column), sid, pid, value);
    }

    public Task OperationLog(long playerKey, string operation, string args, string result, DateTime time) =>
        Execute("insert into t_oplog values(@p0,@p1,@p2,@p3,@p4)", playerKey, operation, args, result, time);

    public Task<List<OrderItem>> QueryRechargeOrders(int sid, int pid) => Query<OrderItem>("select * from t_order where sid=@p0 and pid=@p1 and state=0", sid, pid);

    public async Task<OrderItem> QueryRechargeOrder(int sid, int pid, string orderid) => (await QueryRechargeOrders(sid, pid)).FirstOrDefault(o => o.orderid == orderid);

    public Task UpdateRechargeOrderState(int id, int state) => Execute("update t_order set state=@p1 where id=@p0", id, state);

    public Task<List<EventItemData>> LoadActivities(EventState state, int sid, DateTime now, bool current) => Query<EventItemData>("select * from t_activities where state=@p0 and sid=@p1 and "
        + (current ? "`start`<=@p2 and `end`>@p2" : "`end`<=@p2") + " order by id", (int)state, sid, now);

    public Task HandleActivities(EventState state, int id) => Execute("update t_activities set state=@p0 where id=@p1", (int)state, id);

    public async Task SendPlayerMail(long receiver, string sender, string title, string detail, string items)
    {
        await Queue(async () => ownMails.Add(await DatabaseMysql.InsertAsync("insert into t_mail values(null,@p0,@p1,@p2,@p3,@p4,0,now())", receiver, sender, title, detail, items)));
        notify.OnPlayerMail(receiver);
    }

    public Task<List<MailInfoData>> LoadMails(long key) => Query<MailInfoData>("select * from t_mail where receiver=@p0 order by id", key);

    public Task UpdateMailState(int id, int state) => Execute("update t_mail set state=@p1 where id=@p0", id, state);

    public Task DeleteMail(long key, int id) => Execute("delete from t_mail where id=@p0 and receiver=@p1", id, key);

    public async Task Poll()
    {
        var orders = (await Query<OrderItem>("select * from t_order where state=0 order by id")).Where(o => toldOrders.Add(o.id)).ToList();
        if (orders.Count > 0)
            notify.OnPlayerRecharge(orders);
        var mails = await Query<Row>("select id,receiver from t_mail where id>@p0 order by id", lastMail);
        var keys = mails.Where(m => !ownMails.Remove(m.id)).Select(m => m.receiver).Distinct().ToList();
        if (keys.Count > 0)
            notify.OnPlayersMail(keys);
        lastMail = mails.Count > 0 ? mails.Last().id : lastMail;
    }

    internal async void StartPolling()
    {
        while (GameServiceBase.DataStorage == this)
        {
            try { await Poll(); }
            catch (Exception e) { Log.Error("{0}\n{1}", e.Message, e.StackTrace); }
            await Task.Delay(3000);
        }
    }
}
