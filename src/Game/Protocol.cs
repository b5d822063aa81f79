/*
 * Defines the contract shared by client and server: enums, plain data classes sent as call
 * results, the service interfaces the game implements, stub classes that bind each interface to
 * ServiceStub, and notify proxies that push named messages over a Connection. A stub hands its
 * interface type and implementation object to the ServiceStub base, while a proxy calls Notify
 * with a method name and arguments. Most data classes are bare public fields, and the default
 * values set here are the only initialization they get.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using EasyGame;
using Backend;
using BelnoLor;

namespace Server.Protocol
{
    #region enums
    /// <summary>
    /// Tells SellItems whether the id refers to a stacked item or an equipment piece.
    /// </summary>
    public enum FoldedType { Item, Equip }
    /// <summary>
    /// Values start at 1, so 钻石抽卡 is 2 and so on; IBelnoLorService.HasEvent takes these values.
    /// </summary>
    public enum EventType { 七天Login = 1, 钻石抽卡, 定时礼包, 钻石每日消耗, 每日转盘, 高级礼包, VIP礼包, 砸金蛋, 充值活动 }
    /// <summary>
    /// Declaration order is rank order, since Guild.Kickout compares positions with &gt;=. Any new
    /// value must keep Member lowest and Leader highest.
    /// </summary>
    public enum GuildPosition { Member, Vice, Leader }
    /// <summary>
    /// Guild.Apply joins at once on Free, queues on Approve and throws on Closed.
    /// </summary>
    public enum GuildJoinType { Free, Approve, Closed }
    #endregion

    #region data
    public class ItemData
    {
        public int id;
        public int count;

        /// <summary>
        /// Reads "id:count" or a bare "id". For example, "1001:5" gives id 1001 with count 5, and
        /// "1001" gives count 1. Parts beyond the second are ignored, and non-numeric parts make
        /// int.Parse throw a FormatException.
        /// </summary>
        public static ItemData Parse(string s)
        {
            var parts = s.Split(':');
            return new ItemData { id = int.Parse(parts[0]), count = parts.Length > 1 ? int.Parse(parts[1]) : 1 };
        }
    }

    public class PlayerExtraInfo { public int chapterId; }

    public class PlayerBaseInfo
    {
        /// <summary>
        /// Guild code compares this key with long player keys through PlayerKey's implicit
        /// conversion.
        /// </summary>
        public PlayerKey id;
        public string name;
        public int icon, gender, level, fight;
        /// <summary>
        /// Initialized so that newly created objects never carry a null extra.
        /// </summary>
        public PlayerExtraInfo extra = new PlayerExtraInfo();
    }

    public class PlayerInfo : PlayerBaseInfo { public int recharge, money, exp, energy, gem; }
    /// <summary>
    /// Unlike the other int fields, level starts at 1 and teamIdx at -1; skills starts as an empty
    /// list.
    /// </summary>
    public class ActorData { public int id, classId, level = 1, rank, teamIdx = -1, fight; public List<int> skills = new List<int>(); public int clothes; }
    public class EquipData { public int id, classId, level = 1, actorId; }
    /// <summary>
    /// Guild stores this snapshot for each pending application, so later changes to the player do
    /// not show up in it.
    /// </summary>
    public class PlayerInfoTeam { public PlayerBaseInfo info; public List<ActorData> actors; }

    public class PlayerRankData
    {
        public PlayerInfoTeam player;
        public int value, rank;
        public PlayerRankData(PlayerInfoTeam player, int value, int rank) { this.player = player; this.value = value; this.rank = rank; }
    }

    public class ActorUpgradeResult { public ActorData actor; public List<EquipData> equips; public PlayerInfo info; }
    public class FormationData { public int id, level = 1; public List<int> positions; }
    public class FormationListData { public int use; public List<FormationData> formations; }
    public class WarehouseData { public List<ActorData> actors; public List<EquipData> equips; public List<ItemData> items; }
    public class TrusteeOutputData { public int minutes; public List<ItemData> items; }
    public class SignInfoData { public int days; public bool signed; }
    public class SignResult { public int days; public List<ItemData> rewards; }
    public class MailInfoData { public int id; public string sender, title, detail, items; public int state; public DateTime time; }
    public class BattleLevelBeginData { public int chapterId, levelId, energy; }
    public class BattleEndResult { public bool win; public int chapterId, levelId; public List<ItemData> rewards; }
    public class InstanceLevelData { public int id, count, max; }
    public class BattleBeginData { public int id; public PlayerInfoTeam enemy; }
    public class ResourceData { public List<ItemData> rewards; public PlayerInfo info; }
    public class ModelClothesInfo { public int use; public List<int> owned, shop; }
    /// <summary>
    /// TeamInstanceRoom adds and removes PlayerBaseInfo objects here. Removal goes through
    /// List.Remove, which matches by reference because the class does not override Equals.
    /// </summary>
    public class TeamInstanceRoomData { public int id, levelId; public List<PlayerBaseInfo> members = new List<PlayerBaseInfo>(); }
    public class ArenaData { public int rank, point, count; public List<PlayerInfoTeam> opponents; }
    public class ArenaBattleReportData { }
    public class QuestData { public int taskId; public bool done; }
    /// <summary>
    /// The content string is carried as is, with no parsing in this file.
    /// </summary>
    public class EventItem { public int version; public EventType type; public string name; public int sort, p0; public DateTime start, end; public string content; }
    public class EventInfoData { public List<EventItem> events; public Dictionary<int, int> counts; }
    /// <summary>
    /// Guild code maintains several fields: members is refreshed by Guild.Data, rank is set by
    /// GetGuildList, and wangId holds the Leader's key. The level starts at 1 to match the first
    /// GuildLevelData row.
    /// </summary>
    public class GuildData { public int id, icon, level = 1, exp, pop, rank; public string name, notice, declare; public PlayerKey wangId; public GuildJoinType joinType; public int members; }
    /// <summary>
    /// The x and y fields are hall coordinates set by Guild.Move; contribution grows in
    /// Guild.TaskDone.
    /// </summary>
    public class GuildPlayerInfo { public PlayerBaseInfo info; public GuildPosition position; public string title; public int contribution, x, y; }
    public class GuildLog { public DateTime time; public string content; }
    /// <summary>
    /// Holds player keys as long, and starts empty for each new bag.
    /// </summary>
    public class GuildLuckBagInfo { public int id, type, gem, count; public List<long> takers = new List<long>(); }
    /// <summary>
    /// A taskId of 0 means no task is running, which Guild.BeginTask requires before it sets the
    /// new id and start time.
    /// </summary>
    public class GuildTaskData { public List<int> tasks = new List<int>(); public int taskId; public DateTime begin; public int contribution; }
    public class GuildBossInfo { }
    public class GuildInstanceInfo { }
    #endregion

    #region services
    /// <summary>
    /// Every call takes the acting BelnoLorPlayer first. Methods that return Task complete
    /// asynchronously, and the others return their result directly.
    /// </summary>
    public interface IGameServiceImpl
    {
        ActorUpgradeResult ActorUpgrade(BelnoLorPlayer player, int actorId);
        ActorUpgradeResult ActorUpgradeRank(BelnoLorPlayer player, int actorId);
        ActorUpgradeResult AutoEquip(BelnoLorPlayer player, int actorId);
        Task<PlayerInfo> CreateRole(BelnoLorPlayer player, string name, int actor);
        ActorUpgradeResult EquipInlay(BelnoLorPlayer player, int actorId, int equipId);
        ActorUpgradeResult EquipUpgrade(BelnoLorPlayer player, int actorId);
        void FormationExchange(BelnoLorPlayer player, int index, int p1, int p2);
        FormationData FormationUpgrade(BelnoLorPlayer player, int index);
        void FormationUse(BelnoLorPlayer player, int index);
        WarehouseData GetWarehouse(BelnoLorPlayer player);
        FormationListData GetFormations(BelnoLorPlayer player);
        bool GetTrusteeOutput(BelnoLorPlayer player);
        PlayerInfo Login(BelnoLorPlayer player);
        TrusteeOutputData QueryTrusteeOutput(BelnoLorPlayer player);
        Task<string> RandomName(BelnoLorPlayer player, bool male);
        Task<bool> Rename(BelnoLorPlayer player, string name);
        bool SetTeamMember(BelnoLorPlayer player, int index, int actorId);
        SignInfoData GetSignInfo(BelnoLorPlayer player);
        SignResult Sign(BelnoLorPlayer player);
        Task<List<MailInfoData>> GetMails(BelnoLorPlayer player);
        Task<bool> GetMailAttachments(BelnoLorPlayer player, int id);
        Task<bool> GetMailsAttachments(BelnoLorPlayer player);
        void DeleteMail(BelnoLorPlayer player, int id);
        int SelectChapter(BelnoLorPlayer player, int chapterId);
        BattleLevelBeginData BattleBegin(BelnoLorPlayer player);
        BattleEndResult BattleEnd(BelnoLorPlayer player, bool win);
        List<ItemData> Gashapon(BelnoLorPlayer player, int id);
        List<InstanceLevelData> GetInstanceList(BelnoLorPlayer player, int type);
        BattleBeginData SoloInstanceBegin(BelnoLorPlayer player, int id);
        ResourceData InstanceEnd(BelnoLorPlayer player, bool win);
        bool BuyShopItem(BelnoLorPlayer player, int id, int count);
        ActorUpgradeResult SkillsUpgrade(BelnoLorPlayer player, int actorId, int Kill);
        bool WarehouseExtend(BelnoLorPlayer player, int type);
        int BeginAdventure(BelnoLorPlayer player, int taskId);
        bool FinishAdventure(BelnoLorPlayer player, bool speedup);
        void SetNewGuideNumber(BelnoLorPlayer player, int num);
        bool BuyClothes(BelnoLorPlayer player, int ClothesId);
        bool UseClothes(BelnoLorPlayer player, int ClothesId);
        ModelClothesInfo RefreshClothes(BelnoLorPlayer player);
        TeamInstanceRoomData TeamInstanceEnter(BelnoLorPlayer player, int levelId);
        bool TeamInstanceLeave(BelnoLorPlayer player);
        Task<List<PlayerRankData>> GetRankList(BelnoLorPlayer player, RankType type);
        Task<ArenaData> GetArenaData(BelnoLorPlayer player);
        Task<ArenaData> ArenaRefresh(BelnoLorPlayer player);
        Task<BattleBeginData> ArenaChallenge(BelnoLorPlayer player, int idx);
        ResourceData ArenaChallengeEnd(BelnoLorPlayer player, bool win);
        ArenaBattleReportData ArenaBattleReport(BelnoLorPlayer player);
        int SelectCamp(BelnoLorPlayer player, int camp);
        bool BuyEnergy(BelnoLorPlayer player);
        List<PlayerBaseInfo> GetRandomPlayers(BelnoLorPlayer player, int count);
        bool UseItem(BelnoLorPlayer player, int id);
        bool SellItems(BelnoLorPlayer player, int id, int count, FoldedType foldedType);
        QuestData GetQuest(BelnoLorPlayer player);
        QuestData GetQuestReward(BelnoLorPlayer player);
    }

    public interface IGameServiceEventImpl
    {
        EventInfoData GetEventInfo(BelnoLorPlayer player);
    }

    /// <summary>
    /// Most methods take only the acting player, so the guild must be found from that player, for
    /// example through Guild.Of.
    /// </summary>
    public interface IGuildServiceImpl
    {
        bool Apply(BelnoLorPlayer player, int id);
        bool Appoint(BelnoLorPlayer player, PlayerKey key, GuildPosition position, string title);
        bool ApproveApply(BelnoLorPlayer player, PlayerKey key);
        GuildLuckBagInfo BuyLuckyBag(BelnoLorPlayer player, int type);
        void CloseGuild(BelnoLorPlayer player);
        GuildData Create(BelnoLorPlayer player, string name, int icon, string notice);
        bool Declare(BelnoLorPlayer player, string declare);
        GuildData GetGuild(BelnoLorPlayer player);
        List<GuildPlayerInfo> GetGuildMembers(BelnoLorPlayer player);
        List<GuildLog> GetLog(BelnoLorPlayer player);
        GuildLuckBagInfo GetLuckyBag(BelnoLorPlayer player);
        bool Kickout(BelnoLorPlayer player, PlayerKey key);
        void OpenGuild(BelnoLorPlayer player);
        bool Quit(BelnoLorPlayer player);
        GuildTaskData RefreshTasks(BelnoLorPlayer player);
        bool RejectApply(BelnoLorPlayer player, PlayerKey key);
        bool SetNotice(BelnoLorPlayer player, string notice);
        bool SetGuildJoinType(BelnoLorPlayer player, GuildJoinType type);
        GuildTaskData BeginTask(BelnoLorPlayer player, int taskId);
        GuildTaskData FinishTask(BelnoLorPlayer player);
        List<GuildData> GetGuildList(BelnoLorPlayer player);
        GuildData FindGuild(BelnoLorPlayer player, string name);
        List<PlayerInfoTeam> GetApplyGuild(BelnoLorPlayer player);
        void SetPlayerMove(BelnoLorPlayer player, int x, int y);
        List<GuildPlayerInfo> GetGuildLobbyMembers(BelnoLorPlayer player);
        GuildBossInfo GetGuildBossInfo(BelnoLorPlayer player);
        List<GuildInstanceInfo> GetGuildInstances(BelnoLorPlayer player);
        GuildBossInfo BeginGuildInstance(BelnoLorPlayer player, int id);
    }

    /// <summary>
    /// The lastMsg argument lets a caller ask for messages of a channel by position;
    /// IMessengerNotifyProxy.OnMessage pushes new ones as they come.
    /// </summary>
    public interface IMessengerServiceImpl
    {
        void JoinChannel(BelnoLorPlayer player, string channel);
        void LeaveChannel(BelnoLorPlayer player, string channel);
        void SendMessage(BelnoLorPlayer player, string channel, string content);
        MessageData[] GetMessages(BelnoLorPlayer player, string channel, int lastMsg);
    }

    /// <summary>
    /// Each stub only forwards its interface type and implementation to the ServiceStub base
    /// constructor.
    /// </summary>
    public class IGameServiceStub : ServiceStub { public IGameServiceStub(IGameServiceImpl impl) : base(typeof(IGameServiceImpl), impl) { } }
    public class IGameServiceEventStub : ServiceStub { public IGameServiceEventStub(IGameServiceEventImpl impl) : base(typeof(IGameServiceEventImpl), impl) { } }
    public class IGuildServiceStub : ServiceStub { public IGuildServiceStub(IGuildServiceImpl impl) : base(typeof(IGuildServiceImpl), impl) { } }
    public class IMessengerServiceStub : ServiceStub { public IMessengerServiceStub(IMessengerServiceImpl impl) : base(typeof(IMessengerServiceImpl), impl) { } }

    public static class IGameNotifyProxy
    {
        /// <summary>
        /// The null-conditional call makes a missing connection a no-op, so mail for an offline
        /// player raises nothing here.
        /// </summary>
        public static void OnNewMail(Connection connection) { connection?.Notify("OnNewMail"); }
    }

    public static class IMessengerNotifyProxy
    {
        /// <summary>
        /// Sends the channel name and the message object as the notification's two arguments; a
        /// null connection is skipped.
        /// </summary>
        public static void OnMessage(Connection connection, string channel, MessageData data) { connection?.Notify("OnMessage", channel, data); }
    }
    #endregion
}
