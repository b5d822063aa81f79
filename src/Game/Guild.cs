/*
 * Keeps every guild in a static in-memory list. Each guild wraps a Store object that is serialized
 * whole to JSON and written as one row of t_guild. A guild enters the list through the creating
 * constructor or through Load on a guild built with the parameterless constructor. Mutating
 * methods change the Store and then call Save, either directly or through AddLog; Save appends its
 * REPLACE to one static task chain, so writes start in call order. Permission checks compare
 * GuildPosition values, where Member < Vice < Leader. The lobby set lives only in memory.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using EasyGame;
using Backend;
using Server.Protocol;

namespace BelnoLor
{
    /// <summary>
    /// 帮派，整体以 JSON 存于 t_guild
    /// </summary>
    public class Guild
    {
        /// <summary>
        /// The whole persisted state of one guild; Save serializes it as a single JSON document and
        /// Load replaces it wholesale.
        /// </summary>
        public class Store
        {
            public GuildData data;
            public List<GuildPlayerInfo> members = new List<GuildPlayerInfo>();
            public List<PlayerInfoTeam> applies = new List<PlayerInfoTeam>();
            public List<GuildLog> logs = new List<GuildLog>();
            public List<GuildLuckBagInfo> bags = new List<GuildLuckBagInfo>();
        }

        /// <summary>
        /// Shared by all guilds. FindGuild, Of, GetGuildList and new-id selection all scan this
        /// list linearly.
        /// </summary>
        static List<Guild> guilds = new List<Guild>();
        /// <summary>
        /// Tail of the write chain for all guilds. Each Save starts only after the previous task
        /// has finished, whether that task succeeded or faulted, so a failed write does not block
        /// later ones.
        /// </summary>
        static Task saving = Task.CompletedTask;
        /// <summary>
        /// Null until the leader constructor or Load sets it; every other member dereferences it.
        /// </summary>
        Store store;
        /// <summary>
        /// Keys of players who have opened the guild hall. It is not part of Store, so it is never
        /// saved and starts empty after Load.
        /// </summary>
        HashSet<long> lobby = new HashSet<long>();

        /// <summary>
        /// Leaves store null, so Load must run before any other member is used.
        /// </summary>
        public Guild() { }

        public Guild(BelnoLorPlayer leader, string name, int icon, string notice)
        {
            // The new id is one above the highest existing id, or 1 when no guild exists; for
            // example, with guilds 1 and 4 present the new guild gets 5. The leader's key is
            // stored as wangId.
            store = new Store { data = new GuildData { id = guilds.Count == 0 ? 1 : guilds.Max(e => e.store.data.id) + 1, name = name, icon = icon, notice = notice, wangId = leader.Key } };
            store.members.Add(new GuildPlayerInfo { info = leader.Info, position = GuildPosition.Leader });
            guilds.Add(this);
            // AddLog calls Save, so the new guild is written immediately.
            AddLog(leader.Info.name + " 创建了帮派");
        }

        public Task Load(GuildDataFromDB row)
        {
            // Only the JSON data column is read; the row's id and name columns are ignored here.
            store = JSON.Parse<Store>(row.data);
            guilds.Add(this);
            return Task.CompletedTask;
        }

        public void Save()
        {
            // The JSON is captured at call time, so changes made afterwards go into a later Save,
            // not this one.
            string json = JSON.Serialize(store);
            saving = saving.ContinueWith(_ => Game.DatabaseMysql.ExecuteSQLAsync("REPLACE INTO t_guild (id, name, data) VALUES (@p0, @p1, @p2);", store.data.id, store.data.name, json)).Unwrap();
        }

        void AddLog(string content)
        {
            // Entries are stamped with local DateTime.Now; every call also saves the whole guild.
            store.logs.Add(new GuildLog { time = DateTime.Now, content = content });
            Save();
        }

        #region 查询
        public static List<GuildData> GetGuildList()
        {
            // Guilds are ordered by pop, highest first, and given 1-based ranks; for example, pops
            // 50, 80 and 20 yield ranks 2, 1 and 3. Ties keep list order. The rank is written into
            // each guild's own GuildData, so it is also stored on the next Save.
            var list = guilds.Select(e => e.Data).OrderByDescending(e => e.pop).ToList();
            for (int i = 0; i < list.Count; ++i)
                list[i].rank = i + 1;
            return list;
        }

        /// <summary>
        /// An exact, case-sensitive match on the first guild with that name; null when none
        /// matches.
        /// </summary>
        public static Guild FindGuild(string name) { return guilds.FirstOrDefault(e => e.store.data.name == name); }

        /// <summary>
        /// Null when the player belongs to no guild; the first matching guild wins.
        /// </summary>
        public static Guild Of(long key) { return guilds.FirstOrDefault(e => e.Member(key) != null); }

        /// <summary>
        /// Refreshes the member count on the stored object before returning that same object.
        /// </summary>
        public GuildData Data { get { store.data.members = store.members.Count; return store.data; } }
        public List<GuildPlayerInfo> MembersInfo() { return store.members; }
        public List<GuildLog> GetLogs { get { return store.logs; } }
        public List<PlayerInfoTeam> ApplyGuild { get { return store.applies; } }
        /// <summary>
        /// Only lobby keys that still belong to a member are returned.
        /// </summary>
        public List<GuildPlayerInfo> GetLoppyMembers { get { return store.members.Where(e => lobby.Contains(e.info.id)).ToList(); } }
        public List<GuildLuckBagInfo> LuckyBags { get { return store.bags; } }

        /// <summary>
        /// Compares through PlayerKey's implicit long conversion; returns null for a non-member.
        /// </summary>
        GuildPlayerInfo Member(long key) { return store.members.FirstOrDefault(e => (long)e.info.id == key); }

        void CheckManager(BelnoLorPlayer player)
        {
            // Vice and Leader pass, and Member throws code -3. The caller must be a member, since
            // a null from Member makes the position read throw.
            if (Member(player.Key).position == GuildPosition.Member)
                throw new ServiceException(-3, "没有权限");
        }
        #endregion

        #region 成员
        public bool Apply(BelnoLorPlayer player)
        {
            // Closed refuses outright. Free joins at once, with the capacity check in Join.
            // Approve queues the player's team snapshot once; a repeated application is not added
            // again, but the guild is still saved.
            if (store.data.joinType == GuildJoinType.Closed)
                throw new ServiceException(-3, "帮派不接受申请");
            if (store.data.joinType == GuildJoinType.Free)
                return Join(player.Info);
            if (!store.applies.Any(e => (long)e.info.id == player.Key))
                store.applies.Add(player.Team());
            Save();
            return true;
        }

        bool Join(PlayerBaseInfo info)
        {
            // The cap comes from the GuildLevelData row for the current level; for example, a cap
            // of 20 with 20 members already in the guild throws.
            if (store.members.Count >= DataTable<GuildLevelData>.Get(store.data.level).members)
                throw new ServiceException(-3, "帮派人数已满");
            store.members.Add(new GuildPlayerInfo { info = info, position = GuildPosition.Member });
            AddLog(info.name + " 加入了帮派");
            return true;
        }

        PlayerInfoTeam TakeApply(BelnoLorPlayer player, PlayerKey key)
        {
            // Only Vice or Leader may handle applications. The application is removed and saved
            // before the caller acts, so it is gone even if the later join throws.
            CheckManager(player);
            var apply = store.applies.FirstOrDefault(e => (long)e.info.id == key);
            if (apply == null)
                throw new ServiceException(-3, "没有该申请");
            store.applies.Remove(apply);
            Save();
            return apply;
        }

        public bool ApproveApply(BelnoLorPlayer player, PlayerKey key)
        {
            var apply = TakeApply(player, key);
            // Checked after the application is removed, so an applicant already in another guild
            // loses the application and the call throws.
            if (Of(key) != null)
                throw new ServiceException(-3, "对方已有帮派");
            Join(apply.info);
            BelnoLorPlayer.BelnoLorService.SendMail(key, MailType.公会通过, player.Info.name, "", store.data.name);
            return true;
        }

        public bool RejectApply(BelnoLorPlayer player, PlayerKey key)
        {
            TakeApply(player, key);
            return true;
        }

        public bool Kickout(BelnoLorPlayer player, PlayerKey key)
        {
            CheckManager(player);
            var member = Member(key);
            // The target must rank strictly below the caller: a Vice can remove a Member, and a
            // Leader can remove a Vice or a Member. Equal ranks and non-members throw.
            if (member == null || member.position >= Member(player.Key).position)
                throw new ServiceException(-3, "没有权限");
            store.members.Remove(member);
            lobby.Remove(key);
            AddLog(member.info.name + " 被移出帮派");
            BelnoLorPlayer.BelnoLorService.SendMail(key, MailType.公会踢出, player.Info.name, "", store.data.name);
            return true;
        }

        public bool Leave(BelnoLorPlayer player)
        {
            var member = Member(player.Key);
            // A Leader may leave only as the last member. The last leave drops the guild from the
            // list and deletes its row, with no log entry.
            if (member.position == GuildPosition.Leader && store.members.Count > 1)
                throw new ServiceException(-3, "帮主不能离开");
            store.members.Remove(member);
            lobby.Remove(player.Key);
            if (store.members.Count == 0)
            {
                guilds.Remove(this);
                Game.DatabaseMysql.ExecuteSQLAsync("DELETE FROM t_guild WHERE id=@p0;", store.data.id);
                return true;
            }
            AddLog(player.Info.name + " 离开了帮派");
            return true;
        }

        public bool Appoint(BelnoLorPlayer player, PlayerKey key, GuildPosition position, string title)
        {
            var member = Member(key);
            // Only the Leader may appoint, and only another existing member.
            if (Member(player.Key).position != GuildPosition.Leader || member == null || member == Member(player.Key))
                throw new ServiceException(-3, "没有权限");
            // Handing over leadership demotes the caller to Member and moves wangId to the target
            // before the target gets Leader.
            if (position == GuildPosition.Leader)
            {
                Member(player.Key).position = GuildPosition.Member;
                store.data.wangId = key;
            }
            // Any title string is accepted as given and appears in the log entry.
            member.position = position;
            member.title = title;
            AddLog(member.info.name + " 被任命为 " + title);
            return true;
        }

        public bool SetNotice(BelnoLorPlayer player, string notice)
        {
            CheckManager(player);
            store.data.notice = notice;
            Save();
            return true;
        }

        public bool SetDeclare(BelnoLorPlayer player, string declare)
        {
            CheckManager(player);
            store.data.declare = declare;
            Save();
            return true;
        }

        public bool SetGuildJoinType(BelnoLorPlayer player, GuildJoinType type)
        {
            CheckManager(player);
            store.data.joinType = type;
            Save();
            return true;
        }
        #endregion

        #region 大厅
        public void OpenGuild(BelnoLorPlayer player) { lobby.Add(player.Key); }

        public void CloseGuild(BelnoLorPlayer player) { lobby.Remove(player.Key); }

        public void Move(BelnoLorPlayer player, int x, int y)
        {
            // Coordinates change in memory only; they reach the database with the next Save made
            // for another reason.
            var member = Member(player.Key);
            member.x = x;
            member.y = y;
        }
        #endregion

        #region 福袋 任务
        public GuildLuckBagInfo AddLuckyBag(GuildLuckyBagData row)
        {
            // Bag ids follow the list length, giving 1, 2, 3 in order of purchase. The row's
            // amount becomes the bag's gem total.
            var bag = new GuildLuckBagInfo { id = store.bags.Count + 1, type = row.id, gem = row.amount, count = row.count };
            store.bags.Add(bag);
            Save();
            return bag;
        }

        public void BeginTask(BelnoLorPlayer player, int taskId)
        {
            var task = player.GetGuildTaskData();
            // Only one task can run at a time (taskId 0 means none is running), and the id must be
            // among the player's offered tasks. The player is saved, not the guild.
            if (task.taskId != 0 || !task.tasks.Contains(taskId))
                throw new ServiceException(-3, "不能开始任务");
            task.taskId = taskId;
            task.begin = DateTime.Now;
            player.Save();
        }

        public void TaskDone(BelnoLorPlayer player, GuildTaskTable task)
        {
            // The player must be a member, or the null member throws before anything changes.
            Member(player.Key).contribution += task.contribution;
            store.data.pop += task.pop;
            store.data.exp += task.exp;
            GuildLevelData level;
            // Levels up while the current and next level rows both exist and exp reaches the
            // current threshold. For example, at level 1 with thresholds 100 and 300 and exp 450,
            // the guild goes to level 2 with 350, then to level 3 with 50, provided a level 4 row
            // exists. At the top level, exp just keeps accumulating.
            while ((level = DataTable<GuildLevelData>.Get(store.data.level)) != null && DataTable<GuildLevelData>.Get(store.data.level + 1) != null && store.data.exp >= level.exp)
            {
                store.data.exp -= level.exp;
                store.data.level++;
            }
            Save();
        }
        #endregion
    }
}
