/*
 * Plain data classes for messages exchanged between players for shared fights: player identities
 * and known players, clock replies, batches of observations, and the feed of fights with redirects
 * and players. Fields are public, and strings and collections start empty rather than null.
 */
using System.Collections.Generic;
using CombatStats.Model;

namespace CombatStats.Net
{
    sealed class PlayerIdentity
    {
        public string Name = "";
        public string Character = "";
        public long Id;
        public float X, Y, Z;
        public double Sent;
        public bool Synchronized;
    }

    sealed class KnownPlayer
    {
        public long Id;
        public string Name = "";
        public string Character = "";
    }

    sealed class ClockReply
    {
        public string Session = "";
        public double Echo;
        public double Time;
    }

    sealed class CombatBatch
    {
        public string Session = "";
        public List<Observation> Events = new();
    }

    sealed class CombatFeed
    {
        public string Session = "";
        public double Time;
        public List<Encounter> Fights = new();
        public Dictionary<long, long> Redirects = new();
        public List<KnownPlayer> Players = new();
    }
}
