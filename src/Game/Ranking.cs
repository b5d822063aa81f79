/*
 * Keeps per-server player leaderboards sorted by value in descending order, with 1-based ranks
 * stored on each item. PlayerRankList.Load builds ten PlayerRanking instances, one for each stored
 * value column, indexed by RankType. Updates go through SetValue, which moves a player's item to
 * keep the order and ranks correct. The query methods read the top of a board and the window
 * around one player, and Guild queries are served from the guild list instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Backend;
using System.Threading.Tasks;
using EasyGame;

namespace BelnoLor
{
    /// <summary>
    /// 玩家排名物品值比较
    /// </summary>
    public class PlayerRankItemValueCompare : IComparer<BelnoLor.PlayerRankItem>
    {
        int IComparer<PlayerRankItem>.Compare(PlayerRankItem x, PlayerRankItem y)
        {
            // Arguments are swapped so larger values compare as smaller, giving a descending order
            // consistent with the constructor's sort.
            return y.value.CompareTo(x.value);
        }
    }
        
    /// <summary>
    /// 玩家排名项
    /// </summary>
    public class PlayerRankItem
    {
        public int sid;
        public int pid;
        public int value;
        public int rank;
        public string name;
    }

    public class PlayerRanking
    {
        private IComparer<PlayerRankItem> valueCompare;
        private List<PlayerRankItem> items;
    
        /// <summary>
        /// 构造玩家排名组
        /// </summary>
        /// <param name="valueCompare"></param>
        /// <param name="items"></param>
        public PlayerRanking(IComparer<PlayerRankItem> valueCompare, IEnumerable<PlayerRankItem> items)
        {
            this.valueCompare = valueCompare;
            // OrderByDescending is stable, so players with equal values keep their input order;
            // ranks are then numbered 1..n by position.
            this.items = items.OrderByDescending(e => e.value).ToList();
            int count = this.items.Count;
            for (int i = 0; i < count; ++i)
            {
                this.items[i].rank = i + 1;
            }
        }
    
        public List<PlayerRankItem> RankItems {
            // Returns a new list so callers cannot reorder the board, though the items inside are
            // the same objects.
            get { return items.ToList(); }
        }
    
        public List<PlayerRankItem> GetRankItems(int count) {
            return items.Take(count).ToList();
        }
        
        public int SetValue(int pid, int value) 
        {
            var target = new PlayerRankItem {value = value};
            var index = items.FindIndex(p => p.pid == pid);
            // Finds where the new value belongs in the descending list; on a miss, ~i is the
            // insertion point, and on equal values any matching position may be returned.
            var i = items.BinarySearch(target, valueCompare);
            if (i < 0) i = ~i;
            
            // A new player is inserted with only pid and value set, and every item from the
            // insertion point down has its rank shifted by one.
            if (index < 0) {
                target.pid = pid;
                items.Insert(i, target);
                var count = items.Count;
                for (int j = i; j < count; j++) {
                    items[j].rank = j + 1;
                }
            }
            else {
                target = items[index];
                target.value = value;
                // Moving up: e.g. values [50,40,30], the player at index 2 set to 45 gives i=1;
                // item 1 shifts to index 2 with rank 3, and the player lands at index 1 with rank
                // 2, producing [50,45,40].
                if (i < index) {
                    for (int j = index; j > i; --j) {
                        items[j] = items[j-1];
                        items[j].rank = j + 1;
                    }
                    items[i] = target;
                    items[i].rank = i + 1;
                }
                else if (i > index) {
                    // Moving down: taking the player out shifts later slots up one, hence i-1, and
                    // the clamp keeps i in range when the insertion point is the list end. E.g.
                    // [50,40,30], index 0 set to 35 gives i=2, then 1, producing [40,35,30].
                    i = Math.Min(i - 1, items.Count - 1);
                    for (int j = index; j < i; j++) {
                        items[j] = items[j+1];
                        items[j].rank = j + 1;
                    }
                    items[i] = target;
                    items[i].rank = i + 1;
                }
            }
            // Returns the player's previous position, or -1 if the player was newly inserted; when
            // i equals index the value is updated in place without moving.
            return index;
        }
    
        public PlayerRankItem GetPlayerRank(int pid)
        {
            var index = items.FindIndex(p => p.pid == pid);
            return index < 0 ? null : items[index];
        }
    
        /// <summary>
        /// 获取玩家的排名范围
        /// </summary>
        /// <param name="pid">玩家Id</param>
        /// <param name="count">数量</param>
        /// <returns></returns>
        public List<int> GetRankRange(int pid, int count)
        {
            List<int> ret = new List<int>();
            int index = items.FindIndex(p => p.pid == pid);
            // The window starts count/2 above the player, clamped at 0. E.g. index 10 and count 5
            // cover indices 8..12, and an unknown pid (index -1) yields the top entries.
            index = Math.Max(0, index - count / 2);
            for (int i = index; i < index + count && i < items.Count; i++)
            {
                // The player is left out, so at most count-1 ids are returned when the player
                // falls inside the window.
                if (items[i].pid == pid) continue;
                ret.Add(items[i].pid);
            }
            return ret;
        }
    
        /// <summary>
        /// 获取所有的排名信息
        /// </summary>
        /// <param name="pid">玩家Id</param>
        /// <param name="count">排行榜长度</param>
        /// <returns></returns>
        public List<PlayerRankItem> GetRankList(int pid, int count)
        { 
            List<PlayerRankItem> list = items.Take(count).ToList();
            int index = items.FindIndex(p => p.pid == pid);
            // Only a player outside the top count gets extra rows; an unknown pid (-1) returns
            // just the top list.
            if (index >= count)
            {
                // Starting no lower than list.Count avoids repeating top rows. E.g. count 10 and
                // index 20 add indices 18..21, while index 10 adds only 10 and 11.
                int lb = Math.Max(index - 2, list.Count);
                int up = Math.Min(index + 2, items.Count);
                for (int i = lb; i < up; ++i)
                {
                    list.Add(items[i]);
                }
            }
            return list;
        }
    }

    public class PlayerRankList
    {
        private List<PlayerRanking> ranks;
    
        /// <summary>
        /// 加载玩家排名
        /// </summary>
        public async Task Load(int sid)
        {
            // Load must finish before any other method, since the ranks list is only created here;
            // each board's position in the list is the RankType value used to index it.
            ranks = new List<PlayerRanking>();
            var data = await Game.GameServiceBase.DataStorage.LoadPlayerRankData(sid);
            IEnumerable<PlayerRankItem> items;
            items = data.Select(e => new PlayerRankItem {pid = e.pid, value = e.v1});
            var rank = new PlayerRanking(new PlayerRankItemValueCompare(), items);
            ranks.Add(rank);
            items = data.Select(e => new PlayerRankItem {pid = e.pid, value = e.v2});
            rank = new PlayerRanking(new PlayerRankItemValueCompare(), items);
            ranks.Add(rank);
            items = data.Select(e => new PlayerRankItem {pid = e.pid, value = e.v3});
            rank = new PlayerRanking(new PlayerRankItemValueCompare(), items);
            ranks.Add(rank);
            items = data.Select(e => new PlayerRankItem {pid = e.pid, value = e.v4});
            rank = new PlayerRanking(new PlayerRankItemValueCompare(), items);
            ranks.Add(rank);
            items = data.Select(e => new PlayerRankItem {pid = e.pid, value = e.v5});
            rank = new PlayerRanking(new PlayerRankItemValueCompare(), items);
            ranks.Add(rank);
            items = data.Select(e => new PlayerRankItem {pid = e.pid, value = e.v6});
            rank = new PlayerRanking(new PlayerRankItemValueCompare(), items);
            ranks.Add(rank);
            items = data.Select(e => new PlayerRankItem {pid = e.pid, value = e.v7});
            rank = new PlayerRanking(new PlayerRankItemValueCompare(), items);
            ranks.Add(rank);
            items = data.Select(e => new PlayerRankItem {pid = e.pid, value = e.v8});
            rank = new PlayerRanking(new PlayerRankItemValueCompare(), items);
            ranks.Add(rank);
            items = data.Select(e => new PlayerRankItem {pid = e.pid, value = e.v9});
            rank = new PlayerRanking(new PlayerRankItemValueCompare(), items);
            ranks.Add(rank);
            items = data.Select(e => new PlayerRankItem {pid = e.pid, value = e.v10});
            rank = new PlayerRanking(new PlayerRankItemValueCompare(), items);
            ranks.Add(rank);
        }
    
        public int SetValue(RankType type, int pid, int value) 
        {
            return ranks[(int)type].SetValue(pid, value);
        }
    
        public List<PlayerRankItem> GetRankItems(RankType type, int count)
        {
            return ranks[(int)type].GetRankItems(count);
        }
    
        public PlayerRankItem GetPlayerRank(RankType type, int pid)
        {
            return ranks[(int)type].GetPlayerRank(pid);
        }
    
        /// <summary>
        /// 获取玩家的排名范围
        /// </summary>
        /// <param name="pid">玩家Id</param>
        /// <param name="type">排名类型</param>
        /// <param name="count">数量</param>
        /// <returns></returns>
        public List<int> GetRankRange(int pid, RankType type, int count)
        {
            return ranks[(int)type].GetRankRange(pid, count);
        }
    
        /// <summary>
        /// 获取所有的排名信息
        /// </summary>
        /// <param name="pid">玩家Id</param>
        /// <param name="type">排名类型</param>
        /// <param name="count">排行榜长度</param>
        /// <returns></returns>
        public List<PlayerRankItem> Query(RankType type, int pid, int sid, int count)
        {
            List<PlayerRankItem> list;
            // Guild rankings are taken from the guild list with its own ranks and popularity
            // values, not from the loaded player boards.
            if (type == RankType.Guild) {
                list = Guild.GetGuildList().Select(e => new PlayerRankItem {sid = e.wangId.sid, 
                    pid = e.wangId.pid, rank = e.rank, value = e.pop, name = e.name}).Take(count).ToList();
            }
            else {
                list = ranks[(int)type].GetRankList(pid, count);
            }
            return list;
        }
    }
}
