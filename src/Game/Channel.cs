/*
 * Tracks a named chat channel's member player ids and gives a connection that reaches exactly
 * those members; joining twice or leaving when absent has no effect.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EasyGame;

namespace BelnoLor
{
    /// <summary>
    /// 聊天频道
    /// </summary>
    class Channel
    {
        public string Name { get; private set; }
        public HashSet<int> Players = new HashSet<int>();
        public Queue<MessageData> Messages;

        public Channel(string name)
        {
            Name = name;
        }

        /// <summary>
        /// Builds the connection from a snapshot list of the current members, so players who join
        /// later are not included in an already obtained connection.
        /// </summary>
        public Connection GetConnection() { return Game.User.Multicast(Players.ToList()); }

        public void Join(int playerId)
        {
            if (!Players.Contains(playerId))
                Players.Add(playerId);
        }

        public void Leave(int playerId)
        {
            Players.Remove(playerId);
        }
    }
}
