/*
 * Tracks team dungeon rooms in a static list. A new room registers itself with its first player,
 * and FindEmptyRoom returns the first room for a level whose member count is below the level's
 * size. Join and Leave keep the member list and player.Room in step, and the last Leave drops the
 * room from the list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Server.Protocol;

namespace BelnoLor
{
    /// <summary>
    /// 组队副本房间
    /// </summary>
    public class TeamInstanceRoom
    {
        static List<TeamInstanceRoom> rooms = new List<TeamInstanceRoom>();
        static int lastId;
        InstanceLevel level;
        public TeamInstanceRoomData Data { get; private set; }

        public TeamInstanceRoom(InstanceLevel level, BelnoLorPlayer player)
        {
            this.level = level;
            // Ids come from ++lastId, so the first room gets 1.
            Data = new TeamInstanceRoomData { id = ++lastId, levelId = level.id };
            rooms.Add(this);
            Join(player);
        }

        public static TeamInstanceRoom FindEmptyRoom(int levelId)
        {
            return rooms.FirstOrDefault(e => e.level.id == levelId && e.Data.members.Count < e.level.size);
        }

        public void Join(BelnoLorPlayer player)
        {
            Data.members.Add(player.Info);
            player.Room = this;
        }

        public void Leave(BelnoLorPlayer player)
        {
            // Removal is by reference, so it must be the same Info object that Join added.
            Data.members.Remove(player.Info);
            player.Room = null;
            if (Data.members.Count == 0)
                rooms.Remove(this);
        }
    }
}
