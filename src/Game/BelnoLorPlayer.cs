/*
 * Keeps one player's server-side game state. It wraps a stored PlayerData record and, on
 * construction, unpacks the record's JSON extras into actor, equipment, item and PlayerState
 * objects; Save packs them back and hands the record to DataStorage. Public actions check their
 * input against DataTable rows and Constant settings, throw through Fail when a rule is broken,
 * change the in-memory objects and then persist. Spending goes through Pay, which checks balances,
 * grants rewards through Reward and Add, deducts, then saves. Rank values are pushed to
 * BelnoLorService after relevant changes, and static maps hold online players, robots and
 * per-server events.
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
    /// 玩家存档中除资源、角色、装备、道具以外的状态
    /// </summary>
    public class PlayerState
    {
        /// <summary>
        /// chapter and task start at 1 and arenaIdx at -1 for a fresh state. A zero in battle,
        /// instance or adventure, or -1 in arenaIdx, means nothing of that kind is in progress.
        /// select 0 means the current chapter, stage indexes the current chapter's level list, and
        /// nextId is the shared counter for new actor and equipment ids.
        /// </summary>
        public int nextId, camp, guide, chapter = 1, stage, select, battle, instance, task = 1, signDays, adventure, clothes, arenaPoint, arenaCount, arenaIdx = -1, formation;
        /// <summary>
        /// Indexed by (int)FoldedType. It stays null until CreateRole fills it, and Capacity reads
        /// a null array as zero room.
        /// </summary>
        public int[] capacity;
        /// <summary>
        /// trustee is when idle output started accumulating; resetDay is the time of the last daily
        /// reset compared in Login.
        /// </summary>
        public DateTime trustee, signDate, adventureStart, resetDay;
        /// <summary>
        /// instances maps an instance level id to today's entry count and is emptied by
        /// NewDayReset; events is keyed by event version, as ClearEventInfo removes by
        /// e.info.version.
        /// </summary>
        public Dictionary<int, int> instances = new Dictionary<int, int>(), events = new Dictionary<int, int>();
        /// <summary>
        /// Null until Formations builds it on first use.
        /// </summary>
        public List<FormationData> formations;
        public List<int> owned = new List<int>();
        /// <summary>
        /// Cached arena opponent list; an empty list makes GetArenaData refresh it.
        /// </summary>
        public List<PlayerInfoTeam> opponents = new List<PlayerInfoTeam>();
        public GuildTaskData guildTask = new GuildTaskData();
    }

    /// <summary>
    /// Online player whose persistent record is loaded in the constructor and written back by Save;
    /// robots are instances built with uid -1.
    /// </summary>
    public class BelnoLorPlayer : Game.User
    {
        /// <summary>
        /// Assigned from outside; used for rank reads and writes and for locating or loading other
        /// players.
        /// </summary>
        public static IBelnoLorService BelnoLorService;
        /// <summary>
        /// Filled only by the constructor and only for uid &gt; 0, so robots built with uid -1
        /// never appear here or in AllPlayers.
        /// </summary>
        static Dictionary<long, BelnoLorPlayer> players = new Dictionary<long, BelnoLorPlayer>();
        static List<BelnoLorPlayer> robots = new List<BelnoLorPlayer>();
        /// <summary>
        /// Activity lists keyed by server id; SetServerActivities replaces a server's whole list.
        /// </summary>
        static Dictionary<int, List<EventItem>> serverEvents = new Dictionary<int, List<EventItem>>();
        static Random random = new Random();
        static Constant C { get { return Constant.Instance; } }

        /// <summary>
        /// The stored record; info, Actors, Equips, Items and state are working copies that reach
        /// it only through Save.
        /// </summary>
        PlayerData data;
        PlayerInfo info;
        PlayerState state;
        public List<ActorData> Actors;
        public List<EquipData> Equips;
        public List<ItemData> Items;
        public TeamInstanceRoom Room;

        public PlayerKey Key { get { return data.id; } }
        public PlayerBaseInfo Info { get { return info; } }
        /// <summary>
        /// Looked up from the player key on each access and may be null when the player has no
        /// guild.
        /// </summary>
        public Guild Guild { get { return Guild.Of(Key); } }
        public static IEnumerable<BelnoLorPlayer> AllPlayers { get { return players.Values; } }

        public BelnoLorPlayer(int uid, PlayerData data) : base(uid)
        {
            this.data = data;
            // The JSON round trip converts PlayerInfoData into a separate PlayerInfo, so edits to
            // info leave data.info untouched until Save.
            info = JSON.Parse<PlayerInfo>(JSON.Serialize(data.info));
            info.id = data.id;
            Actors = Read<List<ActorData>>("actors");
            Equips = Read<List<EquipData>>("equips");
            Items = Read<List<ItemData>>("items");
            state = Read<PlayerState>("state");
            // info.extra.chapterId mirrors state.chapter; BattleEnd keeps the two in step when a
            // chapter is cleared.
            info.extra.chapterId = state.chapter;
            if (uid > 0)
                players[Key] = this;
        }

        /// <summary>
        /// A missing key yields new T(), so a new player starts with empty lists and a default
        /// PlayerState.
        /// </summary>
        T Read<T>(string name) where T : new()
        {
            string json;
            return data.extra.TryGetValue(name, out json) ? JSON.Parse<T>(json) : new T();
        }

        public static BelnoLorPlayer GetPlayer(long key)
        {
            BelnoLorPlayer player;
            return players.TryGetValue(key, out player) ? player : null;
        }

        /// <summary>
        /// Rebinds the connection id only; the loaded state is kept as is.
        /// </summary>
        public void Reconnect(int uid) { ID = uid; }

        public void Save()
        {
            // Every field of info, including changes not yet saved by other methods, is copied
            // back here before storage is called.
            data.info = JSON.Parse<PlayerInfoData>(JSON.Serialize(info));
            data.extra["actors"] = JSON.Serialize(Actors);
            data.extra["equips"] = JSON.Serialize(Equips);
            data.extra["items"] = JSON.Serialize(Items);
            data.extra["state"] = JSON.Serialize(state);
            Game.GameServiceBase.DataStorage.SavePlayer(data);
        }

        /// <summary>
        /// Every rule failure in this class uses error code -3 with the given message.
        /// </summary>
        static ServiceException Fail(string message) { return new ServiceException(-3, message); }

        void SetRank(RankType type, int value) { BelnoLorService.SetPlayerRankValue(Key.sid, Key.pid, type, value); }

        #region 资源
        /// <summary>
        /// 发放奖励 id:count|id:count，1金币 2钻石 3经验 4体力，其余为装备或道具；仓库放不下时不发放
        /// </summary>
        public List<ItemData> Reward(string reward)
        {
            // Parses "id:count" terms split by '|'. For example "1:100|5001:2" gives two entries,
            // and a null or empty string gives an empty list.
            var items = string.IsNullOrEmpty(reward) ? new List<ItemData>() : reward.Split('|').Select(ItemData.Parse).ToList();
            // Each equipment unit becomes its own EquipData, so counts are summed rather than
            // entries counted.
            int equips = items.Where(e => DataTable<EquipClassData>.Get(e.id) != null).Sum(e => e.count);
            // Counts the item stacks that would be new. Ids 1 to 4 are currencies, and ids already
            // held merge into their stack. An id listed twice in the string counts twice.
            int stacks = items.Count(e => e.id > 4 && DataTable<EquipClassData>.Get(e.id) == null && !Items.Any(i => i.id == e.id));
            // Only unequipped pieces (actorId 0) count against equipment room. For example, with
            // room 20 and 18 free pieces, a reward of 3 units fails and nothing is granted. Reward
            // does not save; callers do.
            if (Equips.Count(e => e.actorId == 0) + equips > Capacity(FoldedType.Equip) || Items.Count + stacks > Capacity(FoldedType.Item))
                throw Fail("仓库已满");
            foreach (var item in items)
                Add(item.id, item.count);
            return items;
        }

        void Add(int id, int count)
        {
            // Ids 1 to 4 go to money, gems, experience and energy, ids found in EquipClassData
            // become equipment, and anything else is a stackable item.
            if (id == 1) info.money += count;
            else if (id == 2) info.gem += count;
            else if (id == 3) AddExp(count);
            else if (id == 4) info.energy += count;
            else if (DataTable<EquipClassData>.Get(id) != null)
                for (int i = 0; i < count; ++i) Equips.Add(new EquipData { id = ++state.nextId, classId = id });
            else
            {
                var item = Items.FirstOrDefault(e => e.id == id);
                if (item == null) Items.Add(new ItemData { id = id, count = count });
                else item.count += count;
            }
        }

        /// <summary>
        /// Experience carries over between levels. For example, with level 1 needing 100 and level
        /// 2 needing 200, gaining 250 leaves level 2 with 150 experience.
        /// </summary>
        void AddExp(int exp)
        {
            info.exp += exp;
            PlayerLevelData level;
            // Levelling stops when there is no table row for the next level, so the top level
            // keeps accumulating experience.
            while ((level = DataTable<PlayerLevelData>.Get(info.level)) != null && DataTable<PlayerLevelData>.Get(info.level + 1) != null && info.exp >= level.exp)
            {
                info.exp -= level.exp;
                info.level++;
                SetRank(RankType.Level, info.level);
            }
        }

        /// <summary>
        /// 支付金币和钻石，并发放 reward；不足时失败
        /// </summary>
        public List<ItemData> Pay(int money, int gem, string reward = null)
        {
            // Balances are checked before rewards, and Reward can still throw for a full storage
            // before anything is deducted, so a failed call changes nothing.
            if (info.money < money || info.gem < gem)
                throw Fail("资源不足");
            var items = Reward(reward);
            info.money -= money;
            info.gem -= gem;
            // Saving here persists the rewards and the deduction together, which is why many
            // callers rely on Pay for persistence.
            Save();
            return items;
        }

        static string Times(string reward, int n)
        {
            // Multiplies every count by n; for example "1:10|5001:1" with n = 3 becomes
            // "1:30|5001:3".
            return string.Join("|", reward.Split('|').Select(ItemData.Parse).Select(e => e.id + ":" + e.count * n));
        }

        int Capacity(FoldedType type) { return state.capacity == null ? 0 : state.capacity[(int)type]; }
        #endregion

        #region 角色
        async Task CheckName(string name)
        {
            // A non-null result from DataStorage.QueryPlayer means the name is already taken.
            if (string.IsNullOrEmpty(name) || SensitiveWord.Contains(name) || await Game.GameServiceBase.DataStorage.QueryPlayer(0, name) != null)
                throw Fail("名字不可用");
        }

        public async Task<PlayerInfo> CreateRole(string name, int actor)
        {
            // A null name marks a player with no role yet; Login and OnUpdate use the same check.
            if (info.name != null)
                throw Fail("角色已创建");
            if (DataTable<ActorClassData>.Get(actor) == null)
                throw Fail("invalid actor");
            await CheckName(name);
            info.name = name;
            info.level = 1;
            info.money = C.初始金币;
            info.gem = C.初始钻石;
            info.energy = C.初始体力;
            // One starting room value for each FoldedType used as an index.
            state.capacity = new int[] { C.初始仓库容量, C.初始仓库容量 };
            state.arenaPoint = C.竞技场初始积分;
            state.trustee = state.resetDay = DateTime.Now;
            // The first actor goes into team slot 0, so UpdateFight counts it in the player's
            // total fight.
            AddActor(actor).teamIdx = 0;
            UpdateFight();
            SetRank(RankType.Level, 1);
            SetRank(RankType.Arena, state.arenaPoint);
            return info;
        }

        public PlayerInfo Login()
        {
            // Example: with a reset time of 05:00 at 03:00, today's 05:00 is still ahead, so the
            // threshold is yesterday's 05:00. At 06:00 the threshold is today's 05:00. A resetDay
            // before the threshold triggers the reset.
            var reset = DateTime.Today + TimeSpan.Parse(C.每日重置时间);
            if (info.name != null && state.resetDay < (reset > DateTime.Now ? reset.AddDays(-1) : reset))
                NewDayReset(DateTime.Now);
            return info;
        }

        public async Task<string> DiceName(bool male)
        {
            // Shuffles the matching rows with random sort keys and queries storage for each
            // candidate until one is free.
            foreach (var row in DataTable<Names>.All.Where(e => e.male == male).OrderBy(e => random.Next()))
                if (!SensitiveWord.Contains(row.name) && await Game.GameServiceBase.DataStorage.QueryPlayer(0, row.name) == null)
                    return row.name;
            throw Fail("没有可用的名字");
        }

        public async Task<bool> Rename(string name)
        {
            await CheckName(name);
            // Gems are checked before the name changes so a short balance leaves the old name. Pay
            // checks again and saves the new name.
            if (info.gem < C.改名钻石)
                throw Fail("资源不足");
            info.name = name;
            Pay(0, C.改名钻石);
            return true;
        }

        public bool BuyEnergy()
        {
            // Energy bought this way is added with no upper limit, unlike the regeneration in
            // OnUpdate.
            Pay(0, C.购买体力钻石, "4:" + C.购买体力数量);
            return true;
        }

        public int SelectCamp(int camp)
        {
            // Camp 0 means no camp has been chosen yet; a camp can be chosen only once.
            if (state.camp != 0)
                throw Fail("已选择阵营");
            state.camp = camp;
            Save();
            return camp;
        }

        public void SetNewGuideNumber(int num)
        {
            state.guide = num;
            Save();
        }

        public void NewDayReset(DateTime time)
        {
            // Clears the daily instance counts and arena attempts; Login decides when this runs.
            state.instances.Clear();
            state.arenaCount = 0;
            state.resetDay = time;
            Save();
        }

        public void OnUpdate()
        {
            // Regeneration applies only to created roles below 体力上限 and is clamped to that limit.
            if (info.name == null || info.energy >= C.体力上限)
                return;
            info.energy = Math.Min(C.体力上限, info.energy + C.体力恢复);
            Save();
        }

        public void Recharge(OrderItem order)
        {
            // The order amount is credited one to one as gems and added to the recharge total.
            info.gem += order.money;
            info.recharge += order.money;
            Save();
        }
        #endregion

        #region 机器人
        public static void LoadRobots(int sid)
        {
            // Replaces the robot list with players built from RobotData. Robots use uid -1, so
            // they are not registered, and their state JSON only sets the chapter.
            robots = DataTable<RobotData>.All.Select(r => new BelnoLorPlayer(-1, new PlayerData
            {
                id = new PlayerKey(sid, r.id),
                info = new PlayerInfoData { name = r.name, icon = r.icon, level = r.level, fight = r.fight },
                extra = new Dictionary<string, string> { { "state", "{\"chapter\":" + r.chapter + "}" } },
            })).ToList();
        }

        public static List<BelnoLorPlayer> GetRobots() { return robots; }
        #endregion

        #region 角色养成
        ActorData Actor(int actorId)
        {
            // Shared lookup that turns an unknown actor id into a failure for every actor
            // operation.
            var actor = Actors.FirstOrDefault(e => e.id == actorId);
            if (actor == null)
                throw Fail("invalid actor");
            return actor;
        }

        ActorData AddActor(int classId)
        {
            var cls = DataTable<ActorClassData>.Get(classId);
            // Each skill of the class starts at level 1.
            var actor = new ActorData { id = ++state.nextId, classId = classId, skills = cls.skills.Select(e => 1).ToList() };
            Actors.Add(actor);
            return actor;
        }

        void UpdateFight()
        {
            foreach (var actor in Actors)
            {
                var cls = DataTable<ActorClassData>.Get(actor.classId);
                // Example: class fight 100, grow 10, level 3, rank 1 and skills [1,2] give 100 +
                // 10 × (2 + 5 + 3) = 200, plus the fight of equipped pieces.
                actor.fight = cls.fight + cls.grow * (actor.level - 1 + actor.rank * 5 + actor.skills.Sum())
                    + Equips.Where(e => e.actorId == actor.id).Sum(EquipFight);
            }
            // Only actors in a team slot (teamIdx > -1) add to the player's total.
            info.fight = Actors.Where(e => e.teamIdx > -1).Sum(e => e.fight);
            Save();
            SetRank(RankType.Fight, info.fight);
        }

        ActorUpgradeResult Upgraded(ActorData actor)
        {
            // Recomputes fight, saves and updates the fight rank before building the result sent
            // back to the client.
            UpdateFight();
            return new ActorUpgradeResult { actor = actor, equips = Equips.Where(e => e.actorId == actor.id).ToList(), info = info };
        }

        public ActorUpgradeResult ActorUpgrade(int actorId)
        {
            var actor = Actor(actorId);
            // An actor cannot outlevel the player.
            if (actor.level >= info.level)
                throw Fail("已达等级上限");
            // The price comes from the PlayerLevelData row of the actor's current level. Pay saves
            // before the level rises; Upgraded saves again.
            Pay(DataTable<PlayerLevelData>.Get(actor.level).money, 0);
            actor.level++;
            return Upgraded(actor);
        }

        public ActorUpgradeResult ActorUpgradeRank(int actorId)
        {
            var actor = Actor(actorId);
            var cls = DataTable<ActorClassData>.Get(actor.classId);
            var item = Items.FirstOrDefault(e => e.id == cls.rankItem);
            // Rank r needs r + 1 of the class's rank item; for example, rank 2 to 3 uses 3.
            if (item == null || item.count < actor.rank + 1)
                throw Fail("道具不足");
            item.count -= actor.rank + 1;
            if (item.count == 0)
                Items.Remove(item);
            actor.rank++;
            return Upgraded(actor);
        }

        public ActorUpgradeResult SkillUpgrade(int actorId, int skill)
        {
            var actor = Actor(actorId);
            if (skill < 0 || skill >= actor.skills.Count)
                throw Fail("invalid skill");
            if (actor.skills[skill] >= actor.level)
                throw Fail("已达等级上限");
            // The cost is the skill's table cost times its current level, and a skill cannot pass
            // its actor's level.
            Pay(DataTable<SkillClassData>.Get(DataTable<ActorClassData>.Get(actor.classId).skills[skill]).cost * actor.skills[skill], 0);
            actor.skills[skill]++;
            return Upgraded(actor);
        }

        public ActorUpgradeResult EquipInlay(int actorId, int equipId)
        {
            var actor = Actor(actorId);
            // Only unequipped pieces can be inlaid.
            var equip = Equips.FirstOrDefault(e => e.id == equipId && e.actorId == 0);
            if (equip == null)
                throw Fail("invalid equip");
            Inlay(actor, equip);
            return Upgraded(actor);
        }

        void Inlay(ActorData actor, EquipData equip)
        {
            // Anything this actor already wears in the same slot goes back to storage (actorId 0)
            // before the new piece is bound.
            int slot = Slot(equip);
            foreach (var old in Equips.Where(e => e.actorId == actor.id && Slot(e) == slot))
                old.actorId = 0;
            equip.actorId = actor.id;
        }

        /// <summary>
        /// A piece's fight is its class fight times its own level.
        /// </summary>
        static int EquipFight(EquipData equip) { return DataTable<EquipClassData>.Get(equip.classId).fight * equip.level; }

        static int Slot(EquipData equip) { return DataTable<EquipClassData>.Get(equip.classId).slot; }

        public ActorUpgradeResult AutoEquip(int actorId)
        {
            var actor = Actor(actorId);
            // ToList fixes the groups of free pieces before Inlay changes actorId values inside
            // the loop.
            foreach (var slot in Equips.Where(e => e.actorId == 0).GroupBy(Slot).ToList())
            {
                var best = slot.OrderByDescending(EquipFight).First();
                var worn = Equips.FirstOrDefault(e => e.actorId == actor.id && Slot(e) == slot.Key);
                // The worn piece is replaced only when the best free piece in that slot is
                // strictly stronger.
                if (worn == null || EquipFight(worn) < EquipFight(best))
                    Inlay(actor, best);
            }
            return Upgraded(actor);
        }

        public ActorUpgradeResult EquipUpgrade(int actorId)
        {
            var actor = Actor(actorId);
            // Only worn pieces below the player's level can be upgraded, and all of them rise
            // together.
            var equips = Equips.Where(e => e.actorId == actor.id && e.level < info.level).ToList();
            if (equips.Count == 0)
                throw Fail("没有可升级的装备");
            // Example: worn pieces at levels 2 and 3 cost (2 + 3) × 装备升级金币.
            Pay(equips.Sum(e => e.level * C.装备升级金币), 0);
            equips.ForEach(e => e.level++);
            return Upgraded(actor);
        }

        public bool SetTeamMember(int index, int actorId)
        {
            var actor = Actor(actorId);
            // Team slots are 0 to 4.
            if (index < 0 || index >= 5)
                throw Fail("invalid index");
            // Any actor already in the slot is removed from the team. The chosen actor moves here,
            // leaving its old slot empty.
            foreach (var e in Actors.Where(e => e.teamIdx == index))
                e.teamIdx = -1;
            actor.teamIdx = index;
            UpdateFight();
            return true;
        }
        #endregion

        #region 阵型
        List<FormationData> Formations()
        {
            // On first use, builds one formation per FormationClassData row with positions 0 to 4
            // and stores the list in state, so a later Save persists it.
            return state.formations ?? (state.formations = DataTable<FormationClassData>.All.Select(e => new FormationData { id = e.id, positions = new List<int> { 0, 1, 2, 3, 4 } }).ToList());
        }

        FormationData Formation(int index)
        {
            if (index < 0 || index >= Formations().Count)
                throw Fail("invalid formation");
            return Formations()[index];
        }

        public FormationListData GetFormations() { return new FormationListData { use = state.formation, formations = Formations() }; }

        public void FormationUse(int index)
        {
            // Called only to validate the index.
            Formation(index);
            state.formation = index;
            Save();
        }

        public FormationData FormationUpgrade(int index)
        {
            var formation = Formation(index);
            var cls = DataTable<FormationClassData>.Get(formation.id);
            if (formation.level >= cls.max)
                throw Fail("已达等级上限");
            // The cost is the class cost times the current level, up to the class's max level.
            Pay(cls.cost * formation.level, 0);
            formation.level++;
            Save();
            return formation;
        }

        public void FormationExchange(int index, int p1, int p2)
        {
            var positions = Formation(index).positions;
            if (p1 < 0 || p2 < 0 || p1 >= positions.Count || p2 >= positions.Count)
                throw Fail("invalid position");
            // Swaps two position entries in place.
            int p = positions[p1];
            positions[p1] = positions[p2];
            positions[p2] = p;
            Save();
        }
        #endregion

        #region 仓库 商店 扭蛋 时装
        public bool Foldedcapacity(int type)
        {
            // Only the item and equipment storages can be expanded.
            if (type != (int)FoldedType.Item && type != (int)FoldedType.Equip)
                throw Fail("invalid type");
            Pay(0, C.仓库扩展钻石);
            state.capacity[type] += C.仓库扩展数量;
            Save();
            return true;
        }

        public bool UseItem(int id)
        {
            var item = Items.FirstOrDefault(e => e.id == id);
            var cls = DataTable<ItemClassData>.Get(id);
            if (item == null || cls == null || string.IsNullOrEmpty(cls.use))
                throw Fail("不可使用");
            // The item's use string is granted through Pay, which also saves. The room check runs
            // before the used item is removed, so its stack still counts then.
            Pay(0, 0, cls.use);
            if (--item.count == 0)
                Items.Remove(item);
            Save();
            return true;
        }

        public bool SellItems(int id, int count, FoldedType type)
        {
            // Equipment is sold one piece at a time by instance id, and count is ignored; items
            // are sold by class id and count.
            if (type == FoldedType.Equip)
            {
                var equip = Equips.FirstOrDefault(e => e.id == id && e.actorId == 0);
                if (equip == null)
                    throw Fail("invalid equip");
                Equips.Remove(equip);
                info.money += DataTable<EquipClassData>.Get(equip.classId).price;
            }
            else
            {
                var item = Items.FirstOrDefault(e => e.id == id);
                var cls = DataTable<ItemClassData>.Get(id);
                if (count <= 0 || item == null || cls == null || item.count < count)
                    throw Fail("数量不足");
                if ((item.count -= count) == 0)
                    Items.Remove(item);
                info.money += cls.price * count;
            }
            Save();
            return true;
        }

        public bool BuyShopItem(int id, int count)
        {
            var row = DataTable<ShopItems>.Get(id);
            if (row == null || count <= 0)
                throw Fail("invalid item");
            // checked makes an overflowing total throw OverflowException instead of wrapping. The
            // reward is the row's item with the bought count.
            Pay(checked(row.money * count), checked(row.gem * count), row.item + ":" + count);
            return true;
        }

        public List<ItemData> Gashapon(int id)
        {
            var row = DataTable<GashaponData>.Get(id);
            if (row == null)
                throw Fail("invalid id");
            // Draws row.count entries from the pool with replacement and joins them into one
            // reward string, so every pool entry serves as an id:count term.
            return Pay(0, row.gem, string.Join("|", Enumerable.Range(0, row.count).Select(i => row.pool[random.Next(row.pool.Count)])));
        }

        public bool BuyClothes(int id)
        {
            var row = DataTable<ActorClothes>.Get(id);
            // Each outfit can be bought once.
            if (row == null || state.owned.Contains(id))
                throw Fail("invalid clothes");
            Pay(0, row.gem);
            state.owned.Add(id);
            Save();
            return true;
        }

        public bool UseClothes(int id)
        {
            if (!state.owned.Contains(id))
                throw Fail("未拥有该时装");
            state.clothes = id;
            Save();
            return true;
        }

        public ModelClothesInfo RefreshClothes()
        {
            // Lists up to 时装商店数量 random unowned outfits; the pick is not stored, so every call
            // shuffles again.
            var shop = DataTable<ActorClothes>.All.Where(e => !state.owned.Contains(e.id)).OrderBy(e => random.Next()).Take(C.时装商店数量);
            return new ModelClothesInfo { use = state.clothes, owned = state.owned, shop = shop.Select(e => e.id).ToList() };
        }
        #endregion

        #region 关卡 挂机
        public int SelectChapter(int chapterId)
        {
            // Only chapters 1 to the highest unlocked chapter can be selected.
            if (chapterId < 1 || chapterId > state.chapter)
                throw Fail("未开启的章节");
            state.select = chapterId;
            Save();
            return chapterId;
        }

        public BattleLevelBeginData BattleBegin()
        {
            int chapterId = state.select == 0 ? state.chapter : state.select;
            var levels = DataTable<BattleChapterData>.Get(chapterId).levels;
            // A chapter before the current one replays its last level. Otherwise the level at
            // stage is used, clamped so a final chapter whose stage reached the list length still
            // maps to its last level.
            var level = DataTable<BattleLevelData>.Get(chapterId < state.chapter ? levels.Last() : levels[Math.Min(state.stage, levels.Count - 1)]);
            if (info.energy < level.energy)
                throw Fail("体力不足");
            info.energy -= level.energy;
            // Records the running level so BattleEnd can pay out for it exactly once.
            state.battle = level.id;
            Save();
            return new BattleLevelBeginData { chapterId = chapterId, levelId = level.id, energy = level.energy };
        }

        public BattleEndResult BattleEnd(bool win)
        {
            if (state.battle == 0)
                throw Fail("没有进行中的战斗");
            var result = new BattleEndResult { win = win, levelId = state.battle, rewards = new List<ItemData>() };
            state.battle = 0;
            var chapter = DataTable<BattleChapterData>.Get(state.chapter);
            if (win)
            {
                result.rewards = Reward(DataTable<BattleLevelData>.Get(result.levelId).reward);
                // Progress advances only when the won level is the current chapter's level at
                // stage, and the short-circuit means stage rises only then. Clearing the last
                // level moves to the next chapter if one exists; in the final chapter, stage stays
                // at the list length.
                if (state.stage < chapter.levels.Count && chapter.levels[state.stage] == result.levelId && ++state.stage == chapter.levels.Count && DataTable<BattleChapterData>.Get(state.chapter + 1) != null)
                {
                    // The newly opened chapter also becomes the selected one, and the info copy is
                    // updated for the client.
                    state.select = info.extra.chapterId = ++state.chapter;
                    state.stage = 0;
                    SetRank(RankType.Chapter, state.chapter);
                }
            }
            result.chapterId = state.chapter;
            Save();
            return result;
        }

        /// <summary>
        /// Whole minutes since trustee, truncated and capped at 挂机最长分钟.
        /// </summary>
        int TrusteeMinutes() { return (int)Math.Min(C.挂机最长分钟, (DateTime.Now - state.trustee).TotalMinutes); }

        public TrusteeOutputData QueryTrusteeOutput()
        {
            int minutes = TrusteeMinutes();
            var output = DataTable<BattleChapterData>.Get(state.chapter).output;
            // A preview only: the trustee time is not reset here.
            return new TrusteeOutputData { minutes = minutes, items = minutes == 0 ? new List<ItemData>() : Times(output, minutes).Split('|').Select(ItemData.Parse).ToList() };
        }

        public bool GetTrusteeOutput()
        {
            int minutes = TrusteeMinutes();
            if (minutes == 0)
                return false;
            // If Reward throws for a full storage, trustee stays unchanged and the minutes keep
            // accumulating.
            Reward(Times(DataTable<BattleChapterData>.Get(state.chapter).output, minutes));
            state.trustee = DateTime.Now;
            Save();
            return true;
        }
        #endregion

        #region 副本
        public List<InstanceLevelData> GetInstanceLevelInfo(int type)
        {
            // Lists instance levels of one type with today's entry count beside the daily maximum.
            return DataTable<InstanceLevel>.All.Where(e => e.type == type).Select(e => new InstanceLevelData { id = e.id, count = InstanceCount(e.id), max = e.count }).ToList();
        }

        int InstanceCount(int id)
        {
            int count;
            return state.instances.TryGetValue(id, out count) ? count : 0;
        }

        public BattleBeginData SoloInstanceBegin(int id)
        {
            var level = DataTable<InstanceLevel>.Get(id);
            if (level == null)
                throw Fail("invalid id");
            if (InstanceCount(id) >= level.count)
                throw Fail("今日次数已用完");
            if (info.energy < level.energy)
                throw Fail("体力不足");
            info.energy -= level.energy;
            // The daily count rises when a run begins, so abandoned runs still use up an entry.
            state.instances[id] = InstanceCount(id) + 1;
            state.instance = id;
            Save();
            return new BattleBeginData { id = id };
        }

        public ResourceData InstanceEnd(bool win)
        {
            if (state.instance == 0)
                throw Fail("没有进行中的副本");
            // Rewards come from the level recorded at begin, and clearing state.instance stops a
            // second claim.
            var rewards = win ? Reward(DataTable<InstanceLevel>.Get(state.instance).reward) : new List<ItemData>();
            state.instance = 0;
            Save();
            return new ResourceData { rewards = rewards, info = info };
        }
        #endregion

        #region 签到 邮件 冒险
        public SignInfoData GetSignInfo() { return new SignInfoData { days = state.signDays, signed = state.signDate.Date == DateTime.Today }; }

        public SignResult Sign()
        {
            if (state.signDate.Date == DateTime.Today)
                throw Fail("今日已签到");
            // Days cycle back to 1 when the table has no row for the next day. Gaps between
            // sign-ins are not checked, so a missed day keeps the streak count.
            int days = DataTable<SignData>.Get(state.signDays + 1) == null ? 1 : state.signDays + 1;
            var rewards = Reward(DataTable<SignData>.Get(days).reward);
            state.signDays = days;
            state.signDate = DateTime.Now;
            Save();
            return new SignResult { days = days, rewards = rewards };
        }

        public Task<List<MailInfoData>> GetMails() { return Game.GameServiceBase.DataStorage.LoadMails(Key); }

        public async Task<bool> GetMailAttachments(int id)
        {
            var mail = (await GetMails()).FirstOrDefault(e => e.id == id);
            // Mail state 0 means the attachments have not been claimed.
            if (mail == null || mail.state != 0)
                throw Fail("附件已领取");
            TakeAttachments(mail);
            return true;
        }

        void TakeAttachments(MailInfoData mail)
        {
            // Pay grants the items and saves the player before the mail is marked claimed (state
            // 1).
            Pay(0, 0, mail.items);
            Game.GameServiceBase.DataStorage.UpdateMailState(mail.id, 1);
        }

        public async Task<bool> GetMailsAttachments()
        {
            var mails = (await GetMails()).Where(e => e.state == 0).ToList();
            // A mail that fails, for example on a full storage, stops the loop; mails handled
            // before it stay claimed.
            mails.ForEach(TakeAttachments);
            return mails.Count > 0;
        }

        public void DeleteMail(int id) { Game.GameServiceBase.DataStorage.DeleteMail(Key, id); }

        public int BeginAdventure(int taskId)
        {
            var row = DataTable<Adventure>.Get(taskId);
            // Only one adventure can run at a time.
            if (row == null || state.adventure != 0)
                throw Fail("不能开始冒险");
            state.adventure = taskId;
            state.adventureStart = DateTime.Now;
            Save();
            return row.minutes;
        }

        public bool FinishAdventure(bool speedup)
        {
            var row = DataTable<Adventure>.Get(state.adventure);
            if (row == null)
                throw Fail("没有进行中的冒险");
            // Minutes left until the adventure ends; zero or negative means finished.
            double left = (state.adventureStart.AddMinutes(row.minutes) - DateTime.Now).TotalMinutes;
            if (left > 0 && !speedup)
                throw Fail("冒险未完成");
            // Speeding up costs the remaining minutes rounded up times 冒险加速钻石; for example, 2.3
            // minutes left costs 3 units.
            Pay(0, left > 0 ? (int)Math.Ceiling(left) * C.冒险加速钻石 : 0, row.reward);
            state.adventure = 0;
            Save();
            return true;
        }
        #endregion

        #region 竞技场
        public PlayerInfoTeam Team() { return new PlayerInfoTeam { info = Info, actors = Actors.Where(e => e.teamIdx > -1).ToList() }; }

        /// <summary>
        /// count is the remaining daily attempts, not the number used.
        /// </summary>
        ArenaData Arena()
        {
            return new ArenaData
            {
                rank = BelnoLorService.GetPlayerRank(Key.sid, Key.pid, RankType.Arena),
                point = state.arenaPoint,
                count = C.竞技场每日次数 - state.arenaCount,
                opponents = state.opponents,
            };
        }

        public async Task<ArenaData> GetArenaData()
        {
            if (state.opponents.Count == 0)
                return await ArenaRefresh();
            return Arena();
        }

        public async Task<ArenaData> ArenaRefresh()
        {
            var opponents = new List<PlayerInfoTeam>();
            // Takes nearby player ids from the arena ranking and uses an online player if present,
            // otherwise loads one. Players without a role are skipped.
            foreach (int pid in BelnoLorService.GetRankRange(Key.sid, Key.pid, RankType.Arena, C.竞技场对手数))
            {
                long key = new PlayerKey(Key.sid, pid);
                var player = BelnoLorService.GetPlayer(key) ?? await BelnoLorService.LoadPlayer(key);
                if (player.info.name != null)
                    opponents.Add(player.Team());
            }
            // Fills the remaining places with shuffled ArenaRobots rows that carry no actors.
            opponents.AddRange(DataTable<ArenaRobots>.All.OrderBy(e => random.Next()).Take(C.竞技场对手数 - opponents.Count).Select(e => new PlayerInfoTeam
            {
                info = new PlayerBaseInfo { name = e.name, level = e.level, fight = e.fight },
                actors = new List<ActorData>(),
            }));
            state.opponents = opponents;
            Save();
            return Arena();
        }

        public async Task<BattleBeginData> ArenaChallenge(int idx)
        {
            // idx indexes the cached opponent list, so it refers to whatever list the last refresh
            // stored.
            if (idx < 0 || idx >= state.opponents.Count)
                throw Fail("invalid index");
            if (state.arenaCount >= C.竞技场每日次数)
                throw Fail("今日次数已用完");
            // The attempt counts when the challenge starts, and arenaIdx marks it as running for
            // ArenaChallengeEnd.
            state.arenaCount++;
            state.arenaIdx = idx;
            Save();
            return new BattleBeginData { id = idx, enemy = state.opponents[idx] };
        }

        public ResourceData ArenaChallengeEnd(bool win)
        {
            if (state.arenaIdx < 0)
                throw Fail("没有进行中的挑战");
            var rewards = win ? Reward(C.竞技场奖励) : new List<ItemData>();
            state.arenaIdx = -1;
            // Points never drop below zero; the new value is also pushed to the arena ranking.
            state.arenaPoint = Math.Max(0, state.arenaPoint + (win ? C.竞技场胜利积分 : -C.竞技场失败积分));
            Save();
            SetRank(RankType.Arena, state.arenaPoint);
            return new ResourceData { rewards = rewards, info = info };
        }
        #endregion

        #region 任务
        public QuestData GetQuestData()
        {
            var task = DataTable<MainTask>.Get(state.task);
            // The quest is done once the current chapter reaches the task's chapter. A missing
            // task row, such as the end of the chain, is never done.
            return new QuestData { taskId = state.task, done = task != null && state.chapter >= task.chapter };
        }

        public QuestData GetTaskReward()
        {
            if (!GetQuestData().done)
                throw Fail("任务未完成");
            var task = DataTable<MainTask>.Get(state.task);
            // Moves to the next task in the chain through task.next after granting the reward.
            Reward(task.reward);
            state.task = task.next;
            Save();
            return GetQuestData();
        }
        #endregion

        #region 活动
        public static void SetServerActivities(int sid, List<EventItem> items)
        {
            serverEvents[sid] = items;
        }

        public EventInfoData EventInfo
        {
            get
            {
                List<EventItem> list;
                serverEvents.TryGetValue(Key.sid, out list);
                // Only events whose end time is still ahead are returned, together with the
                // player's per-version counts.
                return new EventInfoData { events = (list ?? new List<EventItem>()).Where(e => e.end > DateTime.Now).ToList(), counts = state.events };
            }
        }

        public void ClearEventInfo(List<EventData> events, bool save)
        {
            foreach (var e in events)
                state.events.Remove(e.info.version);
            if (save)
                Save();
        }
        #endregion

        #region 公会
        public GuildData CreateGuild(string name, int icon, string notice)
        {
            // A player can belong to only one guild.
            if (Guild != null)
                throw Fail("已有帮派");
            if (string.IsNullOrEmpty(name) || SensitiveWord.Contains(name) || Guild.FindGuild(name) != null)
                throw Fail("名字不可用");
            // The fee is paid and saved before the guild object is created.
            Pay(0, C.创建公会钻石);
            return new Guild(this, name, icon, notice).Data;
        }

        public bool Apply(int id)
        {
            if (Guild != null)
                throw Fail("已有帮派");
            // The guild is first found by id in the guild list, then looked up by its name to
            // apply.
            var guild = Guild.GetGuildList().FirstOrDefault(e => e.id == id);
            if (guild == null)
                throw Fail("invalid guild");
            return Guild.FindGuild(guild.name).Apply(this);
        }

        public bool Declare(string declare)
        {
            if (Guild == null)
                throw Fail("还没有帮派");
            return Guild.SetDeclare(this, declare);
        }

        public GuildLuckBagInfo BuyLuckyBag(int type)
        {
            var guild = Guild;
            var row = DataTable<GuildLuckyBagData>.Get(type);
            if (guild == null || row == null)
                throw Fail("invalid lucky bag");
            // The player pays the gems, and the guild adds a bag built from the table row.
            Pay(0, row.gem);
            return guild.AddLuckyBag(row);
        }

        public GuildLuckBagInfo GetLuckyBag()
        {
            var guild = Guild;
            // Picks the first bag with shares left that this player has not taken.
            var bag = guild.LuckyBags.FirstOrDefault(e => e.count > 0 && !e.takers.Contains(Key));
            if (bag == null)
                throw Fail("没有可领取的福袋");
            // Integer division leaves the remainder to the last taker; for example, 100 gems in 3
            // shares pay 33, 33 and 34.
            int share = bag.gem / bag.count;
            bag.gem -= share;
            bag.count--;
            bag.takers.Add(Key);
            info.gem += share;
            // Both the guild's bag and the player's gems are saved.
            guild.Save();
            Save();
            return bag;
        }

        public GuildTaskData RefreshTasks()
        {
            // The task offer can be changed only while no guild task is running.
            if (state.guildTask.taskId != 0)
                throw Fail("任务进行中");
            // Offers up to 公会任务数量 shuffled guild task ids.
            state.guildTask.tasks = DataTable<GuildTaskTable>.All.OrderBy(e => random.Next()).Take(C.公会任务数量).Select(e => e.id).ToList();
            Save();
            return state.guildTask;
        }

        public GuildTaskData GetGuildTaskData() { return state.guildTask; }

        public GuildTaskData GetGuildTaskReward()
        {
            var task = DataTable<GuildTaskTable>.Get(state.guildTask.taskId);
            var guild = Guild;
            // A task is claimable once its begin time plus its minutes has passed and the player
            // is still in a guild.
            if (task == null || guild == null || state.guildTask.begin.AddMinutes(task.minutes) > DateTime.Now)
                throw Fail("任务未完成");
            Reward(task.reward);
            state.guildTask.taskId = 0;
            // Claiming clears the running task, removes it from the offer, adds its contribution
            // to the player's total and reports it to the guild.
            state.guildTask.tasks.Remove(task.id);
            state.guildTask.contribution += task.contribution;
            guild.TaskDone(this, task);
            Save();
            return state.guildTask;
        }

        /// <summary>
        /// Forwards the position to the player's guild.
        /// </summary>
        public void SetPlayerMove(int x, int y) { Guild.Move(this, x, y); }
        #endregion
    }
}
