/*
 * Runs one game server process: it loads configuration and data tables, connects to agents and
 * data storage, and then answers player, guild and chat requests, mostly by forwarding them to the
 * calling BelnoLorPlayer or its Guild. ICmdLine.Load must run before ICmdLine.Launch, because Load
 * sets the static service reference and fills the data tables, while Launch opens storage, loads
 * ranks, activities and guilds, and only then starts the two minute-period loops and reports the
 * service as opened. Activity state lives in the static _events map and is pushed to players
 * through BelnoLorPlayer.SetServerActivities. Ranks live in _serverRanks and chat channels in
 * _channels. All per-server work loops over serverIdList.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;

using EasyGame;
using Game;
using Server.Protocol;
using Backend;

namespace BelnoLor {
    /// <summary>
    /// Implements several service interfaces at once. Most explicit interface members are thin
    /// forwarders; the real rules live in BelnoLorPlayer, Guild, the rank lists and the data
    /// storage.
    /// </summary>
    class PribeFen : Game.GameServiceBase, ICmdLine, IDataStorageNotify, IBelnoLorService, IGameServiceEventImpl, IGameServiceImpl,IGuildServiceImpl, IMessengerServiceImpl {
        private DateTime _prevUpdate;
        /// <summary>
        /// Time of the previous Update pass. Update uses it to detect that the daily reset time
        /// fell between two passes. It starts at construction time, so a reset time that falls
        /// between construction and the first pass also triggers a reset.
        /// </summary>
        private DateTime previous = DateTime.Now;
        /// <summary>
        /// Server ids handled by this process. Rank loading, activity loading, the activity polling
        /// loop and the recharge broadcast filter all iterate or test this array.
        /// </summary>
        private int[] serverIdList = new int[] { 1 };

        /// <summary>
        /// Registers one stub per interface, each wrapping this instance, so that incoming calls on
        /// those interfaces reach the explicit implementations below.
        /// </summary>
        public PribeFen() : base() {
            serivcePath = "s1";
            AddServiceStub(new IGameServiceStub(this));
            AddServiceStub(new IGameServiceEventStub(this));
            AddServiceStub(new IGuildServiceStub(this));
            AddServiceStub(new IMessengerServiceStub(this));

        }

        /// <summary>
        /// Delegates to the public SetPlayerRankValue, which updates the in-memory ranking and also
        /// persists the value.
        /// </summary>
        void IBelnoLorService.SetPlayerRankValue(int sid, int pid, RankType type, int value) {
            SetPlayerRankValue(sid, pid, type, value);
        }

        /// <summary>
        /// Looks only at players already in memory and does not touch storage.
        /// </summary>
        BelnoLorPlayer IBelnoLorService.GetPlayer(long key) {
            return BelnoLorPlayer.GetPlayer(key);
        }

        /// <summary>
        /// Unlike LoadUser, this does not check for an in-memory player first; it always reads
        /// storage and builds a new BelnoLorPlayer with -1 in place of a connection uid. When
        /// storage has no row, a blank PlayerData carrying only the key is used, so a player object
        /// is always returned.
        /// </summary>
        async Task<BelnoLorPlayer> IBelnoLorService.LoadPlayer(long key) {
            PlayerKey playerKey = new PlayerKey(key);
            Log.Info("load player sid={0} pid={1}", playerKey.sid, playerKey.pid);
            Backend.PlayerData data = await Game.GameServiceBase.DataStorage.LoadPlayer(key);
            if (data == null) {
                data = new PlayerData() {
                    id = new PlayerKey(key),
                    info = new PlayerInfoData(),
                    extra = new Dictionary<string, string>(),
                };
            }
            BelnoLorPlayer user = new BelnoLorPlayer(-1, data);
            return user;
        }
        
        /// <summary>
        /// An online player is reused and handed the new uid through Reconnect, so a second login
        /// finds the same object. Otherwise the stored data, or a blank record with the key when
        /// none exists, is wrapped with the real uid.
        /// </summary>
        protected override async Task<Game.User> LoadUser(int uid, long playerKey) {
            var player = BelnoLorPlayer.GetPlayer(playerKey);
            if (player != null) {
                player.Reconnect(uid);
                return player;
            }
            PlayerData data = await Game.GameServiceBase.DataStorage.LoadPlayer(playerKey);
            if (data == null) {
                data = new PlayerData() {
                    id = new PlayerKey(playerKey),
                    info = new PlayerInfoData(),
                    extra = new Dictionary<string, string>(),
                };
            }
            player = new BelnoLorPlayer(uid, data);
            return player;
        }

        Task ICmdLine.ConnectServiceManager(string uri, int port, string sessionId) {
            return ConnectServiceManager(uri, port, sessionId);
        }

        /// <summary>
        /// Order matters here. The static service reference is set first so player code can call
        /// back into this service. The status becomes Loading, the constant file is parsed, and
        /// then each table is read from CSV files under the path, using ',' between fields and '|'
        /// as the second separator. Any read or parse failure propagates, because nothing here
        /// catches it.
        /// </summary>
        void ICmdLine.Load(string path) {

            BelnoLorPlayer.BelnoLorService = this;

            UpdateStatus(ServiceStatus.Loading);

            Log.Info("load " + path + "/constant.json");
            // File.ReadAllText throws if constant.json is missing, which aborts the rest of the
            // loading.
            Constant.Instance = JSON.Parse<Constant>(File.ReadAllText(path + "/constant.json"));
            DataTable<ActorClassData>.LoadFromCSV(path, null, ',', '|');
            DataTable<EquipClassData>.LoadFromCSV(path, null, ',', '|');
            DataTable<FormationClassData>.LoadFromCSV(path, null, ',', '|');
            DataTable<ItemClassData>.LoadFromCSV(path, null, ',', '|');
            DataTable<SkillClassData>.LoadFromCSV(path, null, ',', '|');
            DataTable<BattleChapterData>.LoadFromCSV(path, null, ',', '|');
            DataTable<PassiveSkillClassData>.LoadFromCSV(path, null, ',', '|');
            DataTable<PlayerLevelData>.LoadFromCSV(path, null, ',', '|');
            DataTable<InstanceLevel>.LoadFromCSV(path, null, ',', '|');
            DataTable<ActorClothes>.LoadFromCSV(path, null, ',', '|');
            DataTable<ArenaRobots>.LoadFromCSV(path, null, ',', '|');
            DataTable<ShopItems>.LoadFromCSV(path, null, ',', '|');
            DataTable<Names>.LoadFromCSV(path, null, ',', '|');
            DataTable<SignData>.LoadFromCSV(path, null, ',', '|');
            DataTable<GashaponData>.LoadFromCSV(path, null, ',', '|');
            DataTable<MailTypeData>.LoadFromCSV(path, null, ',', '|');
            DataTable<Adventure>.LoadFromCSV(path, null, ',', '|');
            DataTable<BattleLevelData>.LoadFromCSV(path, null, ',', '|');
            DataTable<MainTask>.LoadFromCSV(path, null, ',', '|');

            SensitiveWord.InitWordFilter(path, "NG_WORDS.txt");

            // RobotData is loaded right before LoadRobots(1); keep this pair in that order.
            DataTable<RobotData>.LoadFromCSV(path, null, ',', '|');
            BelnoLorPlayer.LoadRobots(1);

            DataTable<GuildTaskTable>.LoadFromCSV(path, null, ',', '|');
            DataTable<GuildLuckyBagData>.LoadFromCSV(path, null, ',', '|');

            DataTable<GuildLevelData>.LoadFromCSV(path, null, ',', '|');
            DataTable<GuildInstanceLevel>.LoadFromCSV(path, null, ',', '|');
        }

        /// <summary>
        /// Writes Constant.Instance to fixed relative paths under data/, not to the directory given
        /// to Load. For the client file, every public field declared on the client Constant type is
        /// read from the server instance and set on a new client object, so only those fields reach
        /// constant_client.json.
        /// </summary>
        void ICmdLine.SaveConstant() {
            File.WriteAllText("data/constant.json", JSON.Serialize(Constant.Instance));
            ClientSide.Constant client = new ClientSide.Constant();

            var type = client.GetType();
            FieldInfo[] fis = type.GetFields();
            foreach (var field in fis) {
                field.SetValue(client, field.GetValue(Constant.Instance));
            }
            File.WriteAllText("data/constant_client.json", JSON.Serialize(client));
        }

        /// <summary>
        /// Startup sequence: connect to each agent, open MySQL and the data storage, load ranks,
        /// then activities, then guilds. Only after that are the polling loops started and the
        /// status set to Opened.
        /// </summary>
        async Task ICmdLine.Launch(string connection) {
            #region 连接AgentManager
            var services = await ServiceManager.GetServicesInfo("Agent");
            foreach (var net in services) {
                // Agents that publish no CustomInfo are skipped, because there is nothing to parse
                // into AgentInfo.
                if (!string.IsNullOrEmpty(net.CustomInfo)) {
                    var agentInfo = JSON.Parse<AgentInfo>(net.CustomInfo);
                    ConnectAgent(agentInfo);
                }
            }
            #endregion

            #region 连接 Data Storage
            // MySQL must be initialised with the connection string before the guild query and any
            // activity reward update, both of which call DatabaseMysql.
            Game.DatabaseMysql.Initialize(connection);
            await ConnectDataStorage(Name, "hello", this, "DataStorage");
            #endregion

            Log.Info("Load ranks...");
            // _serverRanks must be filled before any rank method runs, because they index the
            // dictionary by sid and would otherwise throw KeyNotFoundException.
            await LoadServerRanks();
            Log.Info("Set activities...");
            await LoadAllEvents();

            Log.Info("Load guild...");
            // Every guild row produces a new Guild object whose Load receives the row; the object
            // is not kept in a local collection here.
            var guildInfos = await DatabaseMysql.QueryObjectsAsync<GuildDataFromDB>(@"SELECT * FROM t_guild;");
            List<GuildDataFromDB> datas = guildInfos;
            foreach (var d in datas) {
                Guild guild = new Guild();
                await guild.Load(d);
            }
            
            // Both loops are async void methods called without await. Each runs until its first
            // await and then returns control, so Launch continues while the loops keep going on
            // the service context. UpdateEvent repeats the activity load once right away.
            UpdateEvent();
            Update();
            Context.TimeoutCheck(1000);
            UpdateStatus(ServiceStatus.Opened);
        }

        /// <summary>
        /// Runs once a minute for the life of the process. Example: with a reset time of
        /// "05:00:00", a previous pass at 04:59:30 and this pass at 05:00:30, previous is before
        /// today's 05:00 and now is at or after it, so every player gets NewDayReset exactly once
        /// for that crossing.
        /// </summary>
        private async void Update() {
            while (true) {
                var time = DateTime.Now;
                try {
                    // TimeSpan.Parse turns the configured daily time into an offset that is added
                    // to today's midnight. If the string is invalid, a FormatException goes to the
                    // catch below, and that pass does neither resets nor PlayersUpdate.
                    var time_span = time.Date + TimeSpan.Parse(Constant.Instance.每日重置时间);
                    if (previous < time_span && time >= time_span) {
                        foreach (var player in BelnoLorPlayer.AllPlayers) {
                            player.NewDayReset(time);
                        }
                    }
                    // Runs after any reset in the same pass. An exception thrown inside a reset
                    // skips it for this minute.
                    PlayersUpdate();

                }
                catch (Exception ex) {
                    Log.Error("{0}\n{1}", ex.Message, ex.StackTrace);
                }
                // Stored even after a failure. A pass that threw during resets therefore leaves
                // the reset window behind and does not retry that day's reset.
                previous = time;
                await Context.Delay(60000);
            }
        }

        /// <summary>
        /// Calls OnUpdate on each player in turn. An exception from one player stops the remaining
        /// players; Update catches and logs it.
        /// </summary>
        public void PlayersUpdate() {
            foreach (var player in BelnoLorPlayer.AllPlayers) {
                player.OnUpdate();
            }
        }

        /// <summary>
        /// These data storage notifications are accepted and ignored.
        /// </summary>
        void IDataStorageNotify.OnActivities(List<ActivityData> newActivities, List<ActivityData> currentActivities, List<ActivityData> endedActivities) {
        }

        void IDataStorageNotify.OnLoadActivePlayers(List<PlayerData> players) {
        }

        void IDataStorageNotify.OnPlunder(PlayerData player, int money, long target) {
        }

        void IDataStorageNotify.OnSystemNotices(List<SystemNoticeData> notices) {
        }

        int IBelnoLorService.GetPlayerRank(int sid, int pid, RankType type) {
            return GetPlayerRank(sid, pid, type);
        }

        List<int> IBelnoLorService.GetRankRange(int sid, int pid, RankType type, int count) {
            return GetRankRange(sid, pid, type, count);
        }

        /// <summary>
        /// The out EventData is dropped, and only the active flag is returned.
        /// </summary>
        bool IBelnoLorService.HasEvent(int sid, EventType type) {
            EventData eventData;
            return HasEvent(sid, type, out eventData);
        }

        /// <summary>
        /// The log entry is stamped with this server's local time at the moment of the call.
        /// </summary>
        void IBelnoLorService.WriteOperationLog(long playerKey, string operation, string args, string result) {
            DateTime now = DateTime.Now;
            Game.GameServiceBase.DataStorage.OperationLog(playerKey, operation, args, result, now);
        }

        public async Task<List<OrderItem>> QueryRechargeOrders(int sid, int pid) {
            var datas = await Game.GameServiceBase.DataStorage.QueryRechargeOrders(sid, pid);
            return datas;
        }

        public void UpdateRechargeOrderState(int orderId, int state) {
            Game.GameServiceBase.DataStorage.UpdateRechargeOrderState(orderId, state);
        }
        #region activity
        /// <summary>
        /// Static map from server id to its current activities. LoadEvents and SetServerActivities
        /// replace a list as a whole instead of editing it. Being static, it is shared by every
        /// instance of this class.
        /// </summary>
        static Dictionary<int, List<EventData>> _events = new Dictionary<int, List<EventData>>();

        /// <summary>
        /// Returns the info of each stored activity, or null (with an error logged) when the sid
        /// has never been loaded. LoadEventReward and UpdateEvent both have to cope with that null.
        /// </summary>
        public List<EventItem> GetEventItems(int sid) {
            List<EventData> list;
            if (!_events.TryGetValue(sid, out list)) {
                Log.Error("not found activites in sid：{0}", sid);
                return null;
            }
            return list.Select(e => e.info).ToList();
        }

        /// <summary>
        /// Returns null both when the sid is unknown and when its list is empty. Otherwise it
        /// returns the first entry whose info type matches; entries with null info are skipped, and
        /// a missing type gives null with a warning.
        /// </summary>
        public EventData GetEventData(int sid, EventType type) {
            List<EventData> list;
            if (!_events.TryGetValue(sid, out list) || list.Count == 0) {
                Log.Error("Not found services in " + sid + " activities!");
                return null;
            }

            var first = list.FirstOrDefault(e => e.info != null && e.info.type == type);
            if (first == null)
                Log.Warning("sid :{0} not found activity:{1}", sid, type.ToString());

            return first;
        }

        /// <summary>
        /// A null list is ignored with a warning, so the previous activities for that sid stay in
        /// place; any other list replaces them.
        /// </summary>
        public static void SetServerActivities(int sid, List<EventData> activities) {
            if (activities == null) {
                Log.Warning("SetServerActivities is null!~/PribeFen_Event/60行");
                return;
            }

            _events[sid] = activities;
        }


        /// <summary>
        /// When the sid is missing, TryGetValue leaves list at null, so the caller receives null
        /// after the error is logged.
        /// </summary>
        public List<EventData> GetEventDatas(int sid) {
            List<EventData> list;
            if (!_events.TryGetValue(sid, out list))
                Log.Error("not found activites in sid：{0}", sid);

            return list;
        }

        public bool HasEvent(int sid, EventType type) {
            EventData eventData;
            return HasEvent(sid, type, out eventData);
        }

        #region public
        /// <summary>
        /// True only when an activity of that type exists for the sid and its end time is still in
        /// the future; the start time is not checked. Example: an entry that ended yesterday is
        /// found but yields false. A missing entry yields false and logs an error.
        /// </summary>
        public bool HasEvent(int sid, EventType type, out EventData eventData) {
            eventData = GetEventData(sid, type);
            if (eventData == null) {
                Log.Error("Services:" + sid + " not Found event for " + type);
                return false;
            }
            return eventData.info.end > DateTime.Now;
        }
        #endregion

        /// <summary>
        /// Three storage queries are read as ended, new and current activities. Ended ones go
        /// through HandleEndActivities and new ones through HandleNewActivities; both call
        /// LoadEvents again, so the reload nests until a pass finds nothing to move. After a nested
        /// call returns, this call still carries on with its own current-activity query and
        /// updates.
        /// </summary>
        private async Task LoadEvents(int sid) {

            //load ended activities
            var endEvents = await Game.GameServiceBase.DataStorage.LoadActivities(EventState.New, sid, DateTime.Now, false);
            if (endEvents.Count > 0)
                await HandleEndActivities(sid, endEvents);

            //load new activities
            var newEvent = await Game.GameServiceBase.DataStorage.LoadActivities(EventState.None, sid, DateTime.Now, true);
            if (newEvent.Count > 0)
                await HandleNewActivities(sid, newEvent);

            //load current activities
            var currentActivities = await Game.GameServiceBase.DataStorage.LoadActivities(EventState.New, sid, DateTime.Now, true);
            // With no current activities, _events and the players' lists are left unchanged, so
            // entries loaded earlier stay visible.
            if (currentActivities.Count == 0)
                return;

            // With first set to true, every ended and current entry is reparsed whatever its
            // modify flag is, which reloads its tables and trims its content to the reward part.
            await LoadEventReward(sid, endEvents, true);
            await LoadEventReward(sid, currentActivities, true);


            #region data
            // The service map and the players' copy are refreshed together from the same current
            // list.
            _events[sid] = ToEventData(currentActivities);
            var items = currentActivities.Select(e => ToActivity(e)).ToList();
            BelnoLorPlayer.SetServerActivities(sid, items);
            #endregion
        }

        /// <summary>
        /// Each ended activity is marked End in storage, its counters are cleared on every player
        /// in memory, and its rewards are reparsed with first set to false before the full reload.
        /// </summary>
        private async Task HandleEndActivities(int sid, List<EventItemData> endEvents) {
            foreach (var endEventData in endEvents) {
                Game.GameServiceBase.DataStorage.HandleActivities(EventState.End, endEventData.id);
            }

            //清空玩家身上的次数
            foreach (var player in BelnoLorPlayer.AllPlayers) {
                // ToEventData is called once for each player, so the same conversion is rebuilt on
                // every iteration.
                player.ClearEventInfo(ToEventData(endEvents), false);
            }
            await LoadEventReward(sid, endEvents, false);
            await LoadEvents(sid);

        }

        /// <summary>
        /// Marks each new activity as New in storage and then reloads, so it shows up among the
        /// current activities.
        /// </summary>
        private async Task HandleNewActivities(int sid, List<EventItemData> newEvent) {
            foreach (var newEventData in newEvent) {
                Game.GameServiceBase.DataStorage.HandleActivities(EventState.New, newEventData.id);
            }
            await LoadEvents(sid);
        }

        /// <summary>
        /// Servers are loaded one after another; each LoadEvents finishes, including its nested
        /// reloads, before the next sid starts.
        /// </summary>
        private async Task LoadAllEvents() {
            foreach (var sid in serverIdList) {
                await LoadEvents(sid);
            }
        }

        /// <summary>
        /// Same field mapping as the EventItem built inside ToEventData: the storage id becomes
        /// version and the integer type is cast to EventType. Keep the two in step.
        /// </summary>
        public static EventItem ToActivity(EventItemData data) {
            EventItem act = new EventItem() {
                end = data.end,
                name = data.name,
                sort = data.sort,
                p0 = data.p0,
                start = data.start,
                type = (EventType)data.type,
                version = data.id,
                content = data.content
            };
            return act;
        }

        /// <summary>
        /// Polls storage for each sid once a minute. Ended activities are handled first, then new
        /// and current ones are read with one shared timestamp. Current ones are passed to
        /// LoadEventReward with first set to false, so only rows flagged as modified are reparsed.
        /// An exception for one sid ends that pass for the remaining sids and is logged; the loop
        /// then waits and tries again.
        /// </summary>
        public async void UpdateEvent() {
            while (true) {
                try {
                    foreach (var sid in serverIdList) {
                        var now = DateTime.Now;

                        var endEvents = await Game.GameServiceBase.DataStorage.LoadActivities(EventState.New, sid, now, false);
                        if (endEvents.Count > 0)
                            await HandleEndActivities(sid, endEvents);

                        var newEvt = await Game.GameServiceBase.DataStorage.LoadActivities(EventState.None, sid, now, true);
                        var currentEvt = await Game.GameServiceBase.DataStorage.LoadActivities(EventState.New, sid, now, true);

                        // Reloads the tables of current activities flagged as modified and clears
                        // their flag in t_activities. Unflagged entries take their content from
                        // the matching stored EventItem.
                        await LoadEventReward(sid, currentEvt, false);
                        if (newEvt.Count > 0) {
                            await HandleNewActivities(sid, newEvt);
                            // After the nested reload in HandleNewActivities, the service's
                            // current items are pushed to players. GetEventItems can return null
                            // here when the sid has no entry.
                            BelnoLorPlayer.SetServerActivities(sid, GetEventItems(sid));
                        }

                        Log.Debug("find newActivities:" + newEvt.Count + " endActivities:" + endEvents.Count + " currentActivities:" + currentEvt.Count);
                    }
                }
                catch (Exception ex) {
                    Log.Error("{0}\n{1}", ex.Message, ex.StackTrace);
                }
                await Context.Delay(60000);
            }
        }

        /// <summary>
        /// Wraps each storage row in an EventData, puts the row's sid in tbl and builds an
        /// EventItem from the same fields as ToActivity.
        /// </summary>
        public List<EventData> ToEventData(List<EventItemData> datas) {
            var result = new List<EventData>();
            foreach (var data in datas) {
                result.Add(new EventData() {
                    tbl = data.sid,
                    info = new EventItem() {
                        version = data.id,
                        content = data.content,
                        end = data.end,
                        name = data.name,
                        p0 = data.p0,
                        sort = data.sort,
                        start = data.start,
                        type = (EventType)data.type
                    }
                });
            }
            return result;
        }


        /// <summary>
        /// Rewrites activity.content in place. When first is false and the modify flag is not 1,
        /// the content is copied from the previous item with the same version and nothing is
        /// parsed. Otherwise the table for the activity type is loaded from the full content, the
        /// content is cut down to its reward rows, and the id is collected so its modify flag can
        /// be reset.
        /// </summary>
        private async Task LoadEventReward(int sid, List<EventItemData> allCurrentActivities, bool first = false) {
            bool anyParsed = false;
            List<int> ids = new List<int>();
            // May be null when the sid has no activities yet. The null-conditional lookup then
            // yields null, and the entry is parsed as if new.
            List<EventItem> olds = GetEventItems(sid);
            // Walks the list from the end, so if several entries load the same table type, the one
            // nearer the front is loaded last.
            for (int i = allCurrentActivities.Count - 1; i >= 0; --i) {
                var activity = allCurrentActivities[i];
                // Entries flagged 1 were changed in storage and must be reparsed, even on later
                // passes.
                if (activity.modify != 1 && !first) {
                    var old = olds?.FirstOrDefault(o => o.version == activity.id);
                    if (old != null) {
                        activity.content = old.content;
                        continue;
                    }

                    // No earlier copy exists (for example, after a restart with first set to
                    // false). The entry falls through and is parsed fully instead of being
                    // skipped.
                    Log.Error("can not find old:sid:{0},id:{1},modify:{2}", sid, activity.id, activity.modify);
                }

                anyParsed = true;
                ids.Add(activity.id);
                Log.Info("ActivityType.{0}", (EventType)activity.type);
                switch ((EventType)activity.type) {
                    case EventType.七天Login:
                        DataTable<SevenLoginData>.LoadFromCsvData(activity.content, ',', '|');
                        break;
                    case EventType.钻石抽卡:
                        DataTable<TenGashaponData>.LoadFromCsvData(activity.content, ',', '|');
                        break;
                    case EventType.定时礼包:
                        DataTable<TimingGiftData>.LoadFromCsvData(activity.content, ',', '|');
                        break;
                    case EventType.钻石每日消耗:
                        DataTable<TDaiyCost>.LoadFromCsvData(activity.content, ',', '|');
                        break;
                    case EventType.每日转盘:
                        DataTable<LuckyTurnTableData>.LoadFromCsvData(activity.content, ',', '|');
                        break;
                    case EventType.高级礼包:
                        DataTable<PreminumPackData>.LoadFromCsvData(activity.content, ',', '|');
                        break;
                    case EventType.VIP礼包:
                        DataTable<VipLevelGiftData>.LoadFromCsvData(activity.content, ',', '|');
                        break;
                    case EventType.砸金蛋:
                        DataTable<HitEggs>.LoadFromCsvData(activity.content, ',', '|');
                        break;
                    // This type has no table of its own. Its content is still trimmed and its id
                    // still flagged below.
                    case EventType.充值活动:
                        break;
                    // Unknown types are only logged; their content is still trimmed and their ids
                    // reset like the others.
                    default:
                        Log.Warning("unhandled activity:{0}", activity.type);
                        break;
                }

                {
                    // Trimming happens after the table load, so the table sees every line, while
                    // the content kept on the activity holds only the rows after the three leading
                    // lines.
                    string reward = HandleRewardData(activity.content);
                    activity.content = reward;
                }
            }

            if (anyParsed) {
                // The IN list is built from integer ids only; sid and the new flag value 0 go in
                // as parameters @p0 and @p1. Example: ids 7 and 9 give "in(7,9)".
                string sql = string.Format("update t_activities set `modify`=@p1 where `sid`=@p0 and `id` in({0});", string.Join(",", ids));
                await DatabaseMysql.ExecuteSQLAsync(sql, sid, 0);
            }
        }

        /// <summary>
        /// Splits on CRLF, dropping blank lines, skips the first three lines, rejoins with CRLF and
        /// makes sure the text ends in a newline. Example: "a\r\nb\r\nc\r\nr1\r\nr2" becomes
        /// "r1\r\nr2\n". Three or fewer lines, or text using only "\n" as line breaks, become "\n";
        /// null content throws.
        /// </summary>
        private string HandleRewardData(string content) {
            var infos = content.Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
            var reward = string.Join("\r\n", infos.Skip(3));
            if (!reward.EndsWith("\n"))
                reward += "\n";
            return reward;
        }
        #endregion
        #region GameServiceEvent
        /// <summary>
        /// Returns the event state already held on the player; nothing is loaded here.
        /// </summary>
        EventInfoData IGameServiceEventImpl.GetEventInfo(BelnoLorPlayer player) {
            return player.EventInfo;
        }
        #endregion

        #region BelnoLorService
        /// <summary>
        /// Like most IGameServiceImpl members below, this forwards to the player method of the same
        /// name, where the checks and results are decided.
        /// </summary>
        ActorUpgradeResult IGameServiceImpl.ActorUpgrade(BelnoLorPlayer player, int actorId) {
            return player.ActorUpgrade(actorId);
        }

        ActorUpgradeResult IGameServiceImpl.ActorUpgradeRank(BelnoLorPlayer player, int actorId) {
            return player.ActorUpgradeRank(actorId);
        }

        ActorUpgradeResult IGameServiceImpl.AutoEquip(BelnoLorPlayer player, int actorId) {
            return player.AutoEquip(actorId);
        }

        Task<PlayerInfo> IGameServiceImpl.CreateRole(BelnoLorPlayer player, string name, int actor) {
            return player.CreateRole(name, actor);
        }

        ActorUpgradeResult IGameServiceImpl.EquipInlay(BelnoLorPlayer player, int actorId, int equipId) {
            return player.EquipInlay(actorId, equipId);
        }

        ActorUpgradeResult IGameServiceImpl.EquipUpgrade(BelnoLorPlayer player, int actorId) {
            return player.EquipUpgrade(actorId);
        }

        void IGameServiceImpl.FormationExchange(BelnoLorPlayer player, int index, int p1, int p2) {
            player.FormationExchange(index, p1, p2);
        }

        FormationData IGameServiceImpl.FormationUpgrade(BelnoLorPlayer player, int index) {
            return player.FormationUpgrade(index);
        }

        void IGameServiceImpl.FormationUse(BelnoLorPlayer player, int index) {
            player.FormationUse(index);
        }

        /// <summary>
        /// Builds a new wrapper that points at the player's current actor, equipment and item
        /// collections.
        /// </summary>
        WarehouseData IGameServiceImpl.GetWarehouse(BelnoLorPlayer player) {
            return new WarehouseData {
                actors = player.Actors,
                equips = player.Equips,
                items = player.Items,
            };
        }

        FormationListData IGameServiceImpl.GetFormations(BelnoLorPlayer player) {
            return player.GetFormations();
        }


        bool IGameServiceImpl.GetTrusteeOutput(BelnoLorPlayer player) {
            return player.GetTrusteeOutput();
        }

        PlayerInfo IGameServiceImpl.Login(BelnoLorPlayer player) {
            return player.Login();
        }

        TrusteeOutputData IGameServiceImpl.QueryTrusteeOutput(BelnoLorPlayer player) {
            return player.QueryTrusteeOutput();
        }

        /// <summary>
        /// The interface name differs from the player method it awaits, DiceName.
        /// </summary>
        async Task<string> IGameServiceImpl.RandomName(BelnoLorPlayer player, bool male) {
            return await player.DiceName(male);
        }

        async Task<bool> IGameServiceImpl.Rename(BelnoLorPlayer player, string name) {
            return await player.Rename(name);
        }

        bool IGameServiceImpl.SetTeamMember(BelnoLorPlayer player, int index, int actorId) {
            return player.SetTeamMember(index, actorId);
        }
        #region Sign
        SignInfoData IGameServiceImpl.GetSignInfo(BelnoLorPlayer belnoLorPlayer) {
            return belnoLorPlayer.GetSignInfo();
        }

        SignResult IGameServiceImpl.Sign(BelnoLorPlayer belnoLorPlayer) {
            return belnoLorPlayer.Sign();
        }

        #endregion
        #region Mail
        Task<List<MailInfoData>> IGameServiceImpl.GetMails(BelnoLorPlayer player) {
            return player.GetMails();
        }

        Task<bool> IGameServiceImpl.GetMailAttachments(BelnoLorPlayer player, int id) {
            return player.GetMailAttachments(id);
        }

        Task<bool> IGameServiceImpl.GetMailsAttachments(BelnoLorPlayer player) {
            return player.GetMailsAttachments();
        }

        void IGameServiceImpl.DeleteMail(BelnoLorPlayer player, int id) {
            player.DeleteMail(id);
        }
        #endregion

        int IGameServiceImpl.SelectChapter(BelnoLorPlayer player, int chapterId) {
            return player.SelectChapter(chapterId);
        }

        BattleLevelBeginData IGameServiceImpl.BattleBegin(BelnoLorPlayer player) {
            return player.BattleBegin();
        }

        BattleEndResult IGameServiceImpl.BattleEnd(BelnoLorPlayer player, bool win) {
            return player.BattleEnd(win);
        }

        List<ItemData> IGameServiceImpl.Gashapon(BelnoLorPlayer player, int id) {
            return player.Gashapon(id);
        }

        /// <summary>
        /// Maps to the player's GetInstanceLevelInfo for the given instance type.
        /// </summary>
        List<InstanceLevelData> IGameServiceImpl.GetInstanceList(BelnoLorPlayer player, int type) {
            return player.GetInstanceLevelInfo(type);
        }

        BattleBeginData IGameServiceImpl.SoloInstanceBegin(BelnoLorPlayer player, int id) {
            return player.SoloInstanceBegin(id);
        }

        ResourceData IGameServiceImpl.InstanceEnd(BelnoLorPlayer player, bool win) {
            return player.InstanceEnd(win);
        }

        bool IGameServiceImpl.BuyShopItem(BelnoLorPlayer player, int id, int count) {
            return player.BuyShopItem(id, count);
        }

        /// <summary>
        /// Maps to the player's SkillUpgrade; the third argument is passed on unchanged.
        /// </summary>
        ActorUpgradeResult IGameServiceImpl.SkillsUpgrade(BelnoLorPlayer player, int actorId, int Kill) {
            return player.SkillUpgrade(actorId, Kill);
        }

        /// <summary>
        /// Maps to the player's Foldedcapacity with the given warehouse type.
        /// </summary>
        bool IGameServiceImpl.WarehouseExtend(BelnoLorPlayer player, int type) {
            return player.Foldedcapacity(type);
        }


        int IGameServiceImpl.BeginAdventure(BelnoLorPlayer player, int taskId) {
            return player.BeginAdventure(taskId);
        }

        bool IGameServiceImpl.FinishAdventure(BelnoLorPlayer player, bool speedup) {
            return player.FinishAdventure(speedup);
        }

        void IGameServiceImpl.SetNewGuideNumber(BelnoLorPlayer player, int num) {
            player.SetNewGuideNumber(num);
        }

        #region Clothes
        bool IGameServiceImpl.BuyClothes(BelnoLorPlayer player, int ClothesId) {
            return player.BuyClothes(ClothesId);
        }

        bool IGameServiceImpl.UseClothes(BelnoLorPlayer player, int ClothesId) {
            return player.UseClothes(ClothesId);
        }

        ModelClothesInfo IGameServiceImpl.RefreshClothes(BelnoLorPlayer player) {
            return player.RefreshClothes();
        }


        #endregion
        #region 组队
        /// <summary>
        /// Rejects an unknown level id, or a player already in a room, with ServiceException code
        /// -3. Otherwise the player joins the first room for that level returned by FindEmptyRoom,
        /// or a new room is created with this player in it; either way that room's data is
        /// returned.
        /// </summary>
        TeamInstanceRoomData IGameServiceImpl.TeamInstanceEnter(BelnoLorPlayer player, int levelId) {
            InstanceLevel data = DataTable<InstanceLevel>.Get(levelId);
            if (data == null)
                throw new ServiceException(-3, "invalid id");

            if (player.Room != null)
                throw new ServiceException(-3, "已在组队中");

            var room = TeamInstanceRoom.FindEmptyRoom(levelId);
            if (room != null) {
                room.Join(player);
            }
            else {
                room = new TeamInstanceRoom(data, player);
            }
            
            return room.Data;
        }

        /// <summary>
        /// Throws code -3 when the player has no room; otherwise the room handles the leave and the
        /// call reports true.
        /// </summary>
        bool IGameServiceImpl.TeamInstanceLeave(BelnoLorPlayer player) {
            if (player.Room == null)
                throw new ServiceException(-3, "不在组队中");

            player.Room.Leave(player);

            return true;
        }
        #endregion

        /// <summary>
        /// Always asks for the top 30 entries of the requested rank type on the caller's own
        /// server.
        /// </summary>
        Task<List<PlayerRankData>> IGameServiceImpl.GetRankList(BelnoLorPlayer player, RankType type) {
            PlayerKey key = player.Key;

            return GetPlayerRankList(key.sid, key.pid, type, 30);
        }
        #region Arena
        Task<ArenaData> IGameServiceImpl.GetArenaData(BelnoLorPlayer player) {
            return player.GetArenaData();
        }

        Task<ArenaData> IGameServiceImpl.ArenaRefresh(BelnoLorPlayer player) {
            return player.ArenaRefresh();
        }

        Task<BattleBeginData> IGameServiceImpl.ArenaChallenge(BelnoLorPlayer player, int idx) {
            return player.ArenaChallenge(idx);
        }

        ResourceData IGameServiceImpl.ArenaChallengeEnd(BelnoLorPlayer player, bool win) {
            return player.ArenaChallengeEnd(win);
        }


        /// <summary>
        /// Returns no report data.
        /// </summary>
        ArenaBattleReportData IGameServiceImpl.ArenaBattleReport(BelnoLorPlayer player) {
            return null;
        }




        #endregion



        int IGameServiceImpl.SelectCamp(BelnoLorPlayer player, int camp) {
            return player.SelectCamp(camp);
        }

        bool IGameServiceImpl.BuyEnergy(BelnoLorPlayer player) {
            return player.BuyEnergy();
        }
        /// <summary>
        /// Seeds a new Random with Environment.TickCount on each call, so two calls within the same
        /// tick produce the same order. Each position i is swapped with a random index anywhere in
        /// the list, from 0 to Count - 1.
        /// </summary>
        private void Shuffle<T>(IList<T> items) {
            Random r = new Random(Environment.TickCount);
            for (int i = 0; i < items.Count; i++) {
                int index = r.Next(items.Count);
                T item = items[i];
                items[i] = items[index];
                items[index] = item;
            }
        }

        /// <summary>
        /// Collects every other online user. If that gives fewer than count, all robots on the
        /// caller's chapter are appended, not just enough to fill the gap. The mix is shuffled and
        /// at most count entries are returned. Example: count 5 with 2 other online users and 6
        /// matching robots shuffles 8 and returns 5.
        /// </summary>
        List<PlayerBaseInfo> IGameServiceImpl.GetRandomPlayers(BelnoLorPlayer player, int count) {
            List<BelnoLorPlayer> random = Game.User.AllUsers.Cast<BelnoLorPlayer>().Where(p => p != player).ToList();
            if (random.Count < count)
                random.AddRange(BelnoLorPlayer.GetRobots().Where(p => p.Info.extra.chapterId == player.Info.extra.chapterId));

            Shuffle(random);
            return random.Take(Math.Min(count, random.Count)).Select(p => p.Info).ToList();
        }


        bool IGameServiceImpl.UseItem(BelnoLorPlayer player, int id) {
            return player.UseItem(id);
        }

        bool IGameServiceImpl.SellItems(BelnoLorPlayer player, int id, int count, FoldedType foldedType) {
            return player.SellItems(id, count, foldedType);
        }



        QuestData IGameServiceImpl.GetQuest(BelnoLorPlayer player) {
            return player.GetQuestData();
        }

        /// <summary>
        /// Maps to the player's GetTaskReward.
        /// </summary>
        QuestData IGameServiceImpl.GetQuestReward(BelnoLorPlayer player) {
            return player.GetTaskReward();
        }
        #endregion

        /// <summary>
        /// Fills a throwaway ranking with fixed values; pid 8 is set twice (150, then 500) to
        /// exercise an update of an existing entry. Nothing is returned or logged.
        /// </summary>
        async Task ICmdLine.test() {
            PlayerRanking ranking = new PlayerRanking(new PlayerRankItemValueCompare(), new List<PlayerRankItem>());
            ranking.SetValue(1, 300);
            ranking.SetValue(3, 200);
            ranking.SetValue(5, 100);
            ranking.SetValue(2, 250);
            ranking.SetValue(4, 150);
            ranking.SetValue(6, 400);
            ranking.SetValue(7, 50);
            ranking.SetValue(8, 150);
            ranking.SetValue(8, 500);
        }

        /// <summary>
        /// Console mail command. The receiver must be online or found in storage, otherwise it
        /// warns and stops. The raw '|'-separated items string is sent as the attachment text.
        /// Unlike the public SendMail, no new-mail notification is pushed to an online player.
        /// </summary>
        async Task ICmdLine.SendMail(int sid, int pid, string items) {
            EasyGame.Log.Info("SendMail:sid:{0},pid:{1},items:{2}", sid, pid, items);
            PlayerKey playerKey = new PlayerKey(sid, pid);
            long player = playerKey;
            var attachments = items.Split(new char[] { '|' }).Select(e => ItemData.Parse(e));
            BelnoLorPlayer user = BelnoLorPlayer.GetPlayer(player);
            if (user == null) {
                var data =await Game.GameServiceBase.DataStorage.QueryPlayer(player, null);
                if(data == null)
                {
                    EasyGame.Log.Warning("SendMail:no player,sid:{0},pid:{1}", sid, pid);
                    return;
                }
            } 
            Game.GameServiceBase.DataStorage.SendPlayerMail(player, "工作组人员", "开发邮件", "开发邮件", items);
        }

        /// <summary>
        /// Storage reports a new mail; only a player currently in memory gets the push notice.
        /// </summary>
        void IDataStorageNotify.OnPlayerMail(long playerKey) {
            BelnoLorPlayer player = BelnoLorPlayer.GetPlayer(playerKey);
            if (player != null)
                IGameNotifyProxy.OnNewMail(player.Connection);
        }

        /// <summary>
        /// Batch form of OnPlayerMail; keys with no player in memory are skipped.
        /// </summary>
        void IDataStorageNotify.OnPlayersMail(List<long> playerKeys) {
            for (int i = 0, icount = playerKeys.Count; i < icount; ++i) {
                BelnoLorPlayer player = BelnoLorPlayer.GetPlayer(playerKeys[i]);
                if (player != null) {
                    IGameNotifyProxy.OnNewMail(player.Connection);
                }
            }
        }

        /// <summary>
        /// Looks up the mail template by the numeric value of the type and fills its content with
        /// string.Format. Example: content "Got {0} gold" with params ["100"] gives "Got 100 gold".
        /// A missing template or too few params throws here, outside the try of the overload it
        /// calls.
        /// </summary>
        public void SendMail(long receiver, MailType type, string sender, string items, params string[] @params) {
            var data = DataTable<MailTypeData>.Get((int)type);
            string content = string.Format(data.content, @params);
            SendMail(receiver, sender, data.title, content, items);
        }

        /// <summary>
        /// Storage write and online notice happen in one try, so a failure in either is logged and
        /// not passed on. The notice goes out only if the receiver is in memory.
        /// </summary>
        public void SendMail(long receiver, string sender, string title, string detail, string items) {
            try {
                Game.GameServiceBase.DataStorage.SendPlayerMail(receiver, sender, title, detail, items);
                BelnoLorPlayer player = BelnoLorPlayer.GetPlayer(receiver);
                if (player != null)
                    IGameNotifyProxy.OnNewMail(player.Connection);
            }
            catch (Exception ex) {
                Log.Error("{0}\n{1}", ex.Message, ex.StackTrace);
            }
        }

        void IBelnoLorService.SendMail(long receiver, MailType type, string sender, string items, params string[] @params) {
            SendMail(receiver, type, sender, items, @params);
        }

        void IBelnoLorService.SendMail(long receiver, string sender, string title, string detail, string items) {
            SendMail(receiver, sender, title, detail, items);
        }


        #region 排行
        /// <summary>
        /// Loads one PlayerRankList per served sid. Dictionary.Add throws on a sid already present,
        /// so calling this a second time fails.
        /// </summary>
        private async Task LoadServerRanks() {
            for (int i = 0, length = serverIdList.Length; i < length; ++i) {
                int sid = serverIdList[i];
                PlayerRankList serverRank = new PlayerRankList();
                await serverRank.Load(sid);
                _serverRanks.Add(sid, serverRank);
            }
        }

        /// <summary>
        /// Throws KeyNotFoundException for a sid that was never loaded. The rank comes from the
        /// item returned by the server's rank list.
        /// </summary>
        public int GetPlayerRank(int sid, int pid, RankType type) {
            PlayerRankList serverRank = _serverRanks[sid];
            PlayerRankItem rankItem = serverRank.GetPlayerRank(type, pid);
            return rankItem.rank;
        }

        public List<int> GetRankRange(int sid, int pid, RankType type, int count) {
            PlayerRankList serverRank = _serverRanks[sid];
            return serverRank.GetRankRange(pid, type, count);
        }

        /// <summary>
        /// Updates the in-memory ranking first, then persists with the rank type shifted up by one.
        /// Example: the enum value 0 is stored as 1. OnUpdatePlayerRankItemValue shifts it back.
        /// The returned rank is not used.
        /// </summary>
        public void SetPlayerRankValue(int sid, int pid, RankType type, int value) {
            PlayerRankList serverRank = _serverRanks[sid];
            int rank = serverRank.SetValue(type, pid, value);
            Game.GameServiceBase.DataStorage.UpdatePlayerRankItemValue(sid, pid, (int)type + 1, value);
        }


        public List<PlayerRankItem> GetPlayerRankItems(int sid, RankType type, int count) {
            PlayerRankList serverRank = _serverRanks[sid];
            return serverRank.GetRankItems(type, count);
        }


        /// <summary>
        /// Filled only by LoadServerRanks during Launch; every rank method indexes it by sid.
        /// </summary>
        private Dictionary<int, PlayerRankList> _serverRanks = new Dictionary<int, PlayerRankList>();
        #endregion

        /// <summary>
        /// Builds display rows for the queried rank items. A non-guild player in memory is shown
        /// from live data with only actors whose teamIdx is above -1. Everyone else, and every
        /// guild row, is read from storage, with the guild row's own name and sid. Rows whose
        /// storage lookup fails are logged and skipped, so the result can be shorter than the
        /// query.
        /// </summary>
        public async Task<List<PlayerRankData>> GetPlayerRankList(int sid, int pid, RankType type, int count) {
            PlayerRankList serverRank = _serverRanks[sid];
            List<PlayerRankItem> rankItems = serverRank.Query(type, pid, sid, count);
            List<PlayerRankData> playerRankInfos = new List<PlayerRankData>(rankItems.Count);
            // The loop bound named rank holds the item count, not a rank.
            for (int i = 0, rank = rankItems.Count; i < rank; i++) {
                var item = rankItems[i];
                long playerKey = new PlayerKey(sid, item.pid);
                // Guild rows carry their own sid, so the key is rebuilt from item.sid instead of
                // the requested sid.
                if (type == RankType.Guild)
                    playerKey = new PlayerKey(item.sid, item.pid);

                BelnoLorPlayer player = BelnoLorPlayer.GetPlayer(playerKey);
                if (player != null && type != RankType.Guild) {
                    playerRankInfos.Add(
                        new PlayerRankData(
                            new PlayerInfoTeam() {
                                info = player.Info,
                                actors = player.Actors.Where(f => f.teamIdx > -1).ToList()
                            },
                            item.value, item.rank
                        )
                    );
                }
                else {
                    //通过playkey在数据库中查出
                    var querPlayerData = await Game.GameServiceBase.DataStorage.QueryPlayer(playerKey, null);
                    // Stored players become a PlayerInfo whose id always uses the requested sid.
                    // Money, exp and energy are cast to int, and the actors come from the JSON in
                    // extra["actors"], which throws if that key is absent.
                    if (querPlayerData != null && item != null) {
                        string name = querPlayerData.info.name;
                        if (type == RankType.Guild) name = item.name;
                        playerRankInfos.Add(
                            new PlayerRankData(
                                new PlayerInfoTeam {
                                    info = new PlayerInfo {
                                        id = new PlayerKey(sid, item.pid),
                                        name = name,
                                        icon = querPlayerData.info.icon,
                                        gender = querPlayerData.info.gender,
                                        level = querPlayerData.info.level,
                                        fight = querPlayerData.info.fight,
                                        recharge = querPlayerData.info.recharge,
                                        money = (int)querPlayerData.info.money,
                                        exp = (int)querPlayerData.info.exp,
                                        energy = (int)querPlayerData.info.energy,
                                        gem = querPlayerData.info.gem,
                                    },
                                    actors = JSON.Parse<List<ActorData>>(querPlayerData.extra["actors"])
                                }, item.value, item.rank

                            )
                        );
                    }
                    else {

                        if (item == null)
                            Log.Error("不存在的排行item:" + i);
                        if (querPlayerData == null)
                            Log.Error("不存在的playerKey:" + playerKey);
                    }
                }
            }
            return playerRankInfos;
        }

        /// <summary>
        /// Change pushed from storage: the stored type is shifted back down by one and applied only
        /// in memory, so it is not written back.
        /// </summary>
        void IDataStorageNotify.OnUpdatePlayerRankItemValue(int sid, int pid, int type, int value) {
            PlayerRankList serverRank = _serverRanks[sid];
            int rank = serverRank.SetValue((RankType)(type - 1), pid, value);
        }

        /// <summary>
        /// Only online players with an order still in state 0 and a nonzero amount are credited.
        /// The order is marked 1 in storage before Recharge runs. Example: state 0, money 60,
        /// player online gives mark then credit; a state 1 order is skipped.
        /// </summary>
        void IDataStorageNotify.OnPlayerRecharge(List<OrderItem> orders) {
            for (int i = 0, icount = orders.Count; i < icount; ++i) {
                OrderItem order = orders[i];
                long playerKey = new Backend.PlayerKey(order.sid, order.pid);
                BelnoLorPlayer player = BelnoLorPlayer.GetPlayer(playerKey);
                if (player == null)
                    continue;

                if (order.state != 0 || order.money == 0)
                    continue;

                Game.GameServiceBase.DataStorage.UpdateRechargeOrderState(order.id, 1);
                player.Recharge(order);
            }
        }

        #region 聊天
        /// <summary>
        /// Unknown channel gives null. Otherwise it returns up to lastMsg messages taken from the
        /// front of the queue, the oldest kept ones. Example: 20 stored and lastMsg 5 gives the
        /// five oldest. A zero or negative lastMsg gives an empty array.
        /// </summary>
        public MessageData[] GetMessages(BelnoLorPlayer player, string channel, int lastMsg) {
            Channel tempChannel;
            if (!_channels.TryGetValue(channel, out tempChannel))
                return null;

            MessageData[] temp = tempChannel.Messages.Take(Math.Min(lastMsg, tempChannel.Messages.Count)).ToArray();

            return temp;
        }

        /// <summary>
        /// Chat channels by name: created on the first join and removed when the last player
        /// leaves.
        /// </summary>
        private Dictionary<string, Channel> _channels = new Dictionary<string, Channel>();

        /// <summary>
        /// Number of messages kept per channel; SendMessage drops the oldest once the queue passes
        /// this count.
        /// </summary>
        private const int MAX_QUEUE = 20;
        /// <summary>
        /// The first join to an unknown name creates the channel with an empty history queue and
        /// adds it to the map before joining.
        /// </summary>
        void IMessengerServiceImpl.JoinChannel(BelnoLorPlayer player, string channel) {
            if (_channels.ContainsKey(channel)) _channels[channel].Join(player.ID);
            else {
                Channel newChannel = new Channel(channel) { Messages = new Queue<MessageData>(MAX_QUEUE) };
                _channels.Add(channel, newChannel);

                newChannel.Join(player.ID);
            }

        }

        /// <summary>
        /// Throws KeyNotFoundException for a channel that does not exist. An emptied channel is
        /// removed, which also discards its history.
        /// </summary>
        void IMessengerServiceImpl.LeaveChannel(BelnoLorPlayer player, string channel) {
            Channel curChannel = _channels[channel];
            curChannel.Leave(player.ID);
            if (curChannel.Players.Count == 0) {
                _channels.Remove(channel);
            }
        }

        /// <summary>
        /// Broadcasts to the channel's connections before storing the message, then trims the
        /// history back to MAX_QUEUE. Every message gets id 0 and the server's local time. An
        /// unknown channel throws.
        /// </summary>
        void IMessengerServiceImpl.SendMessage(BelnoLorPlayer player, string channel, string content) {
            Channel curChannel = _channels[channel];
            MessageData data = new MessageData();
            data.id = 0;
            data.time = DateTime.Now;
            data.sender = player.Info;
            data.content = content;

            IMessengerNotifyProxy.OnMessage(curChannel.GetConnection(), channel, data);

            curChannel.Messages.Enqueue(data);
            if (curChannel.Messages.Count > MAX_QUEUE) curChannel.Messages.Dequeue();
        }
        #endregion

        /// <summary>
        /// Base handling runs first. A "recharge" subject with a body is then posted to the service
        /// context. There the order is parsed, zero ids are rejected, and sids not in serverIdList
        /// are ignored. For an online player, the stored order with the same orderid is looked up,
        /// marked 1 and credited; offline players are only logged.
        /// </summary>
        protected override void OnServiceBroadcastMessage(string sender, string subject, string body) {
            base.OnServiceBroadcastMessage(sender, subject, body);
            if (subject == "recharge" && !string.IsNullOrEmpty(body)) {
                Context.Post(async _ => {
                    Backend.OrderItem order = JSON.Parse<Backend.OrderItem>(body);

                    PlayerKey playerKey = new PlayerKey(order.sid, order.pid);
                    if (playerKey.sid == 0 || playerKey.pid == 0) {
                        Log.Error("OnServiceBroadcastMessage:sender:{0},subject:{1},body:{2}", sender, subject, body);
                        return;
                    }

                    if (!serverIdList.Contains(playerKey.sid)) {
                        return;
                    }

                    BelnoLorPlayer player = BelnoLorPlayer.GetPlayer(playerKey);
                    if (player != null) {
                        var exist = await Game.GameServiceBase.DataStorage.QueryRechargeOrder(playerKey.sid, playerKey.pid, order.orderid);

                        if (exist != null) {
                            Game.GameServiceBase.DataStorage.UpdateRechargeOrderState(exist.id, 1);
                            player.Recharge(exist);
                        }

                    }
                    else {
                        Log.Warning("OnServiceBroadcastMessage:sender:{0},subject:{1},body:{2},player is not online", sender, subject, body);
                    }
                }, null);
            }
        }

        #region 公会

        #region action
        /// <summary>
        /// In the guild handlers below, most actions need player.Guild and throw ServiceException
        /// code -3 without it. Open and close only log, and the read-only getters return null
        /// instead.
        /// </summary>
        bool IGuildServiceImpl.Apply(BelnoLorPlayer player, int id) {
            return player.Apply(id);
        }

        bool IGuildServiceImpl.Appoint(BelnoLorPlayer player, PlayerKey key, GuildPosition position, string title) {
            if (player.Guild != null)
                return player.Guild.Appoint(player, key, position, title);

            throw new ServiceException(-3, "玩家 " + player.Info.name + " 还没有帮派!");
        }

        bool IGuildServiceImpl.ApproveApply(BelnoLorPlayer player, PlayerKey key) {
            if (player.Guild != null)
                return player.Guild.ApproveApply(player, key);

            throw new ServiceException(-3, "玩家 " + player.Info.name + " 还没有帮派!");
        }

        /// <summary>
        /// No guild check here; any check is left to the player's BuyLuckyBag.
        /// </summary>
        GuildLuckBagInfo IGuildServiceImpl.BuyLuckyBag(BelnoLorPlayer player, int type) {
            return player.BuyLuckyBag(type);
        }

        void IGuildServiceImpl.CloseGuild(BelnoLorPlayer player) {
            if (player.Guild != null)
                player.Guild.CloseGuild(player);
            else Log.Error("玩家 " + player.Info.name + " 还没有帮派!");
        }

        GuildData IGuildServiceImpl.Create(BelnoLorPlayer player, string name, int icon, string notice) {
            return player.CreateGuild(name, icon, notice);
        }

        bool IGuildServiceImpl.Declare(BelnoLorPlayer player, string declare) {
            return player.Declare(declare);
        }

        GuildData IGuildServiceImpl.GetGuild(BelnoLorPlayer player) {
            if (player.Guild != null)
                return player.Guild.Data;

            return null;
        }

        List<GuildPlayerInfo> IGuildServiceImpl.GetGuildMembers(BelnoLorPlayer player) {
            if (player.Guild != null)
                return player.Guild.MembersInfo();

            return null;
        }

        List<GuildLog> IGuildServiceImpl.GetLog(BelnoLorPlayer player) {
            if (player.Guild != null)
                return player.Guild.GetLogs;

            return null;
        }

        GuildLuckBagInfo IGuildServiceImpl.GetLuckyBag(BelnoLorPlayer player) {
            if (player.Guild != null)
                return player.GetLuckyBag();

            throw new ServiceException(-3, "玩家 " + player.Info.name + " 还没有帮派!");
        }

        bool IGuildServiceImpl.Kickout(BelnoLorPlayer player, PlayerKey key) {
            if (player.Guild != null)
                return player.Guild.Kickout(player, key);

            throw new ServiceException(-3, "玩家 " + player.Info.name + " 还没有帮派!");
        }

        void IGuildServiceImpl.OpenGuild(BelnoLorPlayer player) {
            if (player.Guild != null)
                player.Guild.OpenGuild(player);
            else Log.Error("玩家 " + player.Info.name + " 还没有帮派!");
        }

        bool IGuildServiceImpl.Quit(BelnoLorPlayer player) {
            if (player.Guild != null)
                return player.Guild.Leave(player);

            throw new ServiceException(-3, "玩家 " + player.Info.name + " 还没有帮派!");
        }

        GuildTaskData IGuildServiceImpl.RefreshTasks(BelnoLorPlayer player) {
            if (player.Guild != null)
                return player.RefreshTasks();

            throw new ServiceException(-3, "玩家 " + player.Info.name + " 还没有帮派!");
        }

        bool IGuildServiceImpl.RejectApply(BelnoLorPlayer player, PlayerKey key) {
            if (player.Guild != null)
                return player.Guild.RejectApply(player, key);

            throw new ServiceException(-3, "玩家 " + player.Info.name + " 还没有帮派!");
        }

        bool IGuildServiceImpl.SetNotice(BelnoLorPlayer player, string notice) {
            if (player.Guild != null)
                return player.Guild.SetNotice(player, notice);

            throw new ServiceException(-3, "玩家 " + player.Info.name + " 还没有帮派!");
        }

        bool IGuildServiceImpl.SetGuildJoinType(BelnoLorPlayer player, GuildJoinType type) {
            if(player.Guild!=null)
                return player.Guild.SetGuildJoinType(player, type);

            throw new ServiceException(-3, "玩家 " + player.Info.name + " 还没有帮派!");
        }

        /// <summary>
        /// Starts the task on the guild and then returns the player's refreshed guild task data.
        /// </summary>
        GuildTaskData IGuildServiceImpl.BeginTask(BelnoLorPlayer player, int taskId) {
            if (player.Guild != null) {
                player.Guild.BeginTask(player, taskId);
                return player.GetGuildTaskData();
            }

            throw new ServiceException(-3, "玩家 " + player.Info.name + " 还没有帮派!");
        }

        /// <summary>
        /// No guild check here; the player's GetGuildTaskReward decides what happens.
        /// </summary>
        GuildTaskData IGuildServiceImpl.FinishTask(BelnoLorPlayer player) {
            return player.GetGuildTaskReward();
        }


        /// <summary>
        /// Returns the full guild list for any caller; the caller's own guild plays no part.
        /// </summary>
        List<GuildData> IGuildServiceImpl.GetGuildList(BelnoLorPlayer player) {
            return Guild.GetGuildList();
        }

        /// <summary>
        /// Searches by name across all guilds and returns null when there is no match.
        /// </summary>
        GuildData IGuildServiceImpl.FindGuild(BelnoLorPlayer player ,string name) {
            Guild guild = Guild.FindGuild(name);
            if (guild != null)
                return guild.Data;

            return null;
        }

        List<PlayerInfoTeam> IGuildServiceImpl.GetApplyGuild(BelnoLorPlayer player) {
            if (player.Guild != null)
                return player.Guild.ApplyGuild;
            
            return null;
        }

        /// <summary>
        /// Moves from players without a guild are silently ignored.
        /// </summary>
        void IGuildServiceImpl.SetPlayerMove(BelnoLorPlayer player, int x, int y) {
            if (player.Guild != null)
                player.SetPlayerMove(x, y);
        }

    
        List<GuildPlayerInfo> IGuildServiceImpl.GetGuildLobbyMembers(BelnoLorPlayer player) {
            if (player.Guild != null)
                return player.Guild.GetLoppyMembers;

            return null;
        }

        /// <summary>
        /// These guild boss and instance calls all return null.
        /// </summary>
        GuildBossInfo IGuildServiceImpl.GetGuildBossInfo(BelnoLorPlayer belnoLorPlayer) {
            return null;
        }

        List<GuildInstanceInfo> IGuildServiceImpl.GetGuildInstances(BelnoLorPlayer belnoLorPlayer) {
            return null;
        }

        GuildBossInfo IGuildServiceImpl.BeginGuildInstance(BelnoLorPlayer belnoLorPlayer, int id) {
            return null;
        }
        #endregion


       


        #endregion
    }
}
