/*
 * Declares the shared data shapes that the guild, room and protocol code build on.
 * ClientSide.Constant holds the constants visible to the client, and BelnoLor.Constant extends it
 * with server-only values and a single static Instance. Enums key rankings and mail kinds. Plain
 * public-field classes serve as configuration-table rows and stored records. IBelnoLorService is
 * the contract that Guild reaches through BelnoLorPlayer.BelnoLorService to send mail.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Server.Protocol;

namespace ClientSide
{
    /// <summary>
    /// 客户端常量
    /// </summary>
    public class Constant
    {
        /// <summary>
        /// Plain int fields with no initializers, so every value is 0 until some loader assigns it.
        /// </summary>
        public int 体力上限, 购买体力钻石, 购买体力数量, 改名钻石, 创建公会钻石, 仓库扩展钻石, 仓库扩展数量, 竞技场每日次数, 冒险加速钻石;
    }
}

namespace BelnoLor
{
    #region 常量
    /// <summary>
    /// Inside the BelnoLor namespace, the simple name Constant resolves to this subclass, which
    /// therefore carries both the inherited client fields and the server-only ones below.
    /// </summary>
    public class Constant : ClientSide.Constant
    {
        /// <summary>
        /// A plain static field that reads as null until something assigns it, so any code that
        /// reads constants through Instance must run after that assignment.
        /// </summary>
        public static Constant Instance;
        public string 每日重置时间, 竞技场奖励;
        public int 初始金币, 初始钻石, 初始体力, 初始仓库容量, 体力恢复, 挂机最长分钟, 竞技场初始积分, 竞技场胜利积分, 竞技场失败积分, 竞技场对手数, 时装商店数量, 公会任务数量, 装备升级金币;
    }

    /// <summary>
    /// Underlying values run from 0 (Level) to 4 (Guild); the service methods take them as the rank
    /// kind for a given sid and pid.
    /// </summary>
    public enum RankType { Level, Fight, Chapter, Arena, Guild }
    /// <summary>
    /// The first member is set to 1, so the second one, 公会踢出, is 2. Guild sends the first when an
    /// application is approved and the second on a kickout.
    /// </summary>
    public enum MailType { 公会通过 = 1, 公会踢出 }
    #endregion

    #region 配置表
    /// <summary>
    /// Table rows are bare public fields with no constructors; list fields such as skills stay null
    /// unless the loader fills them.
    /// </summary>
    public class ActorClassData { public int id, fight, grow, rankItem; public string name; public List<int> skills; }
    public class EquipClassData { public int id, slot, fight, price; }
    public class FormationClassData { public int id, cost, max; }
    public class ItemClassData { public int id, price; public string use; }
    public class SkillClassData { public int id, cost; }
    public class BattleChapterData { public int id; public List<int> levels; public string output; }
    public class PassiveSkillClassData { public int id; }
    public class PlayerLevelData { public int id, exp, money; }
    /// <summary>
    /// The size field is the room capacity that TeamInstanceRoom.FindEmptyRoom compares against the
    /// member count.
    /// </summary>
    public class InstanceLevel { public int id, type, count, energy, size; public string reward; }
    public class ActorClothes { public int id, gem; }
    public class ArenaRobots { public int id, level, fight; public string name; }
    public class ShopItems { public int id, item, money, gem; }
    public class Names { public int id; public string name; public bool male; }
    public class SignData { public int id; public string reward; }
    public class GashaponData { public int id, gem, count; public List<string> pool; }
    public class MailTypeData { public int id; public string title, content; }
    public class Adventure { public int id, minutes; public string reward; }
    public class BattleLevelData { public int id, energy; public string reward; }
    public class MainTask { public int id, chapter, next; public string reward; }
    public class RobotData { public int id, icon, level, fight, chapter; public string name; }
    /// <summary>
    /// Guild.TaskDone adds contribution to the member, and pop and exp to the guild.
    /// </summary>
    public class GuildTaskTable { public int id, minutes, contribution, pop, exp; public string reward; }
    /// <summary>
    /// Guild.AddLuckyBag copies id into the bag's type, amount into its gem and count into its
    /// count; the gem field of this row is not read there.
    /// </summary>
    public class GuildLuckyBagData { public int id, gem, amount, count; }
    /// <summary>
    /// The id is the guild level, looked up by Guild's level number. The members field caps the
    /// count in Join, and exp is the amount TaskDone spends to reach the next level.
    /// </summary>
    public class GuildLevelData { public int id, exp, members; }
    public class GuildInstanceLevel { public int id; }
    public class SevenLoginData { public int id; }
    public class TenGashaponData { public int id; }
    public class TimingGiftData { public int id; }
    public class TDaiyCost { public int id; }
    public class LuckyTurnTableData { public int id; }
    public class PreminumPackData { public int id; }
    public class VipLevelGiftData { public int id; }
    public class HitEggs { public int id; }
    #endregion

    #region 数据
    public class EventData { public int tbl; public EventItem info; }
    /// <summary>
    /// One t_guild row. Guild.Load parses only the data column, which holds the whole serialized
    /// Guild.Store; id and name are duplicated into their own columns by Guild.Save.
    /// </summary>
    public class GuildDataFromDB { public int id; public string name, data; }
    public class MessageData { public int id; public DateTime time; public PlayerBaseInfo sender; public string content; }

    /// <summary>
    /// Player keys are passed as long, while the rank methods take sid and pid separately;
    /// PlayerKey converts between the two forms.
    /// </summary>
    public interface IBelnoLorService
    {
        void SetPlayerRankValue(int sid, int pid, RankType type, int value);
        BelnoLorPlayer GetPlayer(long key);
        Task<BelnoLorPlayer> LoadPlayer(long key);
        int GetPlayerRank(int sid, int pid, RankType type);
        List<int> GetRankRange(int sid, int pid, RankType type, int count);
        bool HasEvent(int sid, EventType type);
        void WriteOperationLog(long playerKey, string operation, string args, string result);
        /// <summary>
        /// Guild passes the guild name as the single trailing parameter for both MailType values,
        /// with an empty items string.
        /// </summary>
        void SendMail(long receiver, MailType type, string sender, string items, params string[] @params);
        void SendMail(long receiver, string sender, string title, string detail, string items);
    }
    #endregion
}
