using System;
using System.Collections.Generic;
using UnityEngine;

namespace Outfitter.Stands
{
    /// <summary>
    /// Who may change an armour stand: only its owner. Every action that
    /// changes a stand (hang, rename, empty) starts by having its stand(s)
    /// HELD: the action runs once every one of its stands is settled, held
    /// or not. And for a short while after a stand was sent it STAYS ours:
    /// requests for it from other players are dropped in the meantime.
    /// </summary>
    internal static class StandClaims
    {
        // How long an asked owner has to answer.
        internal const float AnswerWait = 6f;

        // How long a stand with no owner is waited on for one to show up.
        internal const float OwnerWait = 5f;

        // How often a stand is asked for again when its owner changed meanwhile.
        internal const int AskAgain = 2;

        // A stand still not held this long after the claim began is given
        // up on, however many times it was asked about.
        internal const float Deadline = 10f;

        private static Claim current;

        private static readonly Dictionary<object, float> Holds = new Dictionary<object, float>();

        private static bool warnedDrop;

        // How time passes here, who we are, and whether we run the server.
        internal static Func<float> Clock = () => Time.time;
        internal static Func<long> MyUid = () => ZDOMan.GetSessionID();
        internal static Func<bool> IsServer = () => ZNet.instance != null && ZNet.instance.IsServer();

        internal static bool Busy
        {
            get { return current != null; }
        }

        // Asks for those stands' owners to let go, and calls done with the
        // outcome once every one of them is settled or `Deadline' has passed.
        internal static bool Start(IEnumerable<IStand> stands, Action<StandClaimResult> done)
        {
            // One job at a time.
            if (current != null || done == null)
            {
                return false;
            }

            Claim claim = new Claim(done);
            float now = Clock();
            foreach (IStand stand in stands)
            {
                claim.Add(stand, now);
            }
            current = claim;
            Tick();
            return true;
        }

        // Checks what each pending stand needs, asks for whatever still
        // isn't answered for, and finishes once none of it is pending.
        internal static void Tick()
        {
            float now = Clock();

            if (current != null && current.Settle(now))
            {
                Claim claim = current;
                current = null;
                claim.Finish();
            }

            // a hold whose time is past is gone.
            if (Holds.Count > 0)
            {
                List<object> expired = null;
                foreach (KeyValuePair<object, float> entry in Holds)
                {
                    if (now > entry.Value)
                    {
                        (expired = expired ?? new List<object>()).Add(entry.Key);
                    }
                }
                if (expired != null)
                {
                    foreach (object key in expired)
                    {
                        Holds.Remove(key);
                    }
                }
            }
        }

        internal static void Hold(IStand stand, float seconds)
        {
            if (stand == null || !stand.IsOwner)
            {
                return;
            }
            float until = Clock() + Math.Max(0f, seconds);
            float heldUntil;
            if (!Holds.TryGetValue(stand.Key, out heldUntil) || heldUntil < until)
            {
                Holds[stand.Key] = until;
            }
        }

        internal static bool IsHeld(object key)
        {
            float until;
            return key != null && Holds.TryGetValue(key, out until) && Clock() <= until;
        }

        // True when someone else asks for a stand we still hold.
        internal static bool Drop(object key, long sender)
        {
            try
            {
                return Stands.Active && sender != MyUid() && IsHeld(key);
            }
            catch (Exception error)
            {
                if (!warnedDrop)
                {
                    warnedDrop = true;
                    Module.Warn("A request for a held armour stand couldn't be looked at (said once): " + error);
                }
                return false;
            }
        }

        // Everything in flight, and what was being held, is let go without a
        // word.
        internal static void Forget()
        {
            current = null;
            Holds.Clear();
        }

        private enum State
        {
            Held,
            NoOwner,
            Asked,
            NoAnswer,
            Gone
        }

        private sealed class Entry
        {
            internal IStand Stand;
            internal State State;
            internal float Since;
            internal float Started;
            internal long AskedOf;
            internal int Asks;
        }

        private sealed class Claim
        {
            private readonly Action<StandClaimResult> done;
            private readonly List<Entry> entries = new List<Entry>();

            internal Claim(Action<StandClaimResult> done)
            {
                this.done = done;
            }

            internal void Add(IStand stand, float now)
            {
                Entry entry = new Entry { Stand = stand, Since = now, Started = now };
                this.entries.Add(entry);

                if (stand == null || !stand.Valid)
                {
                    entry.State = State.Gone;
                }
                else if (stand.IsOwner)
                {
                    entry.State = State.Held;
                }
                else if (!stand.HasOwner && IsServer())
                {
                    // nobody owns it; the server may take ownership then,
                    // and needs nobody else's answer to do it.
                    stand.TakeOwnership();
                    entry.State = stand.IsOwner ? State.Held : State.NoOwner;
                }
                else if (!stand.HasOwner)
                {
                    // a client with nobody to ask: wait for an owner.
                    entry.State = State.NoOwner;
                }
                else
                {
                    Ask(entry, now);
                }
            }

            private static void Ask(Entry entry, float now)
            {
                entry.State = State.Asked;
                entry.Since = now;
                entry.AskedOf = entry.Stand.Owner;
                entry.Asks++;
                entry.Stand.RequestOwn();
            }

            // true once every entry is settled.
            internal bool Settle(float now)
            {
                bool pending = false;
                foreach (Entry entry in this.entries)
                {
                    if (entry.State != State.NoOwner && entry.State != State.Asked)
                    {
                        continue;
                    }

                    IStand stand = entry.Stand;
                    if (!stand.Valid)
                    {
                        entry.State = State.Gone;
                    }
                    else if (stand.IsOwner)
                    {
                        entry.State = State.Held;
                    }
                    else if (now - entry.Started > Deadline)
                    {
                        entry.State = State.NoAnswer;
                    }
                    else if (entry.State == State.NoOwner)
                    {
                        // waiting for an owner to ask.
                        if (stand.HasOwner)
                        {
                            Ask(entry, now);
                            pending = true;
                        }
                        else if (now - entry.Since > OwnerWait)
                        {
                            entry.State = State.NoAnswer;
                        }
                        else
                        {
                            pending = true;
                        }
                    }
                    else
                    {
                        // still asked; nobody owns it now and we are the
                        // server, which may take it.
                        if (!stand.HasOwner && IsServer())
                        {
                            stand.TakeOwnership();
                            if (stand.IsOwner)
                            {
                                entry.State = State.Held;
                                continue;
                            }
                        }

                        if (stand.HasOwner && stand.Owner != entry.AskedOf && entry.Asks <= AskAgain)
                        {
                            // ownership moved to someone else meanwhile:
                            // ask the new owner.
                            Ask(entry, now);
                            pending = true;
                        }
                        else if (now - entry.Since > AnswerWait)
                        {
                            entry.State = State.NoAnswer;
                        }
                        else
                        {
                            pending = true;
                        }
                    }
                }
                return !pending;
            }

            internal void Finish()
            {
                StandClaimResult result = new StandClaimResult();
                foreach (Entry entry in this.entries)
                {
                    switch (entry.State)
                    {
                        case State.Held:
                            if (entry.Stand.Valid && entry.Stand.IsOwner)
                            {
                                result.Held.Add(entry.Stand);
                            }
                            else
                            {
                                result.NoAnswer++;
                            }
                            break;
                        case State.NoAnswer:
                            result.NoAnswer++;
                            break;
                        default:
                            result.Gone++;
                            break;
                    }
                }
                Module.Guard("using an armour stand", delegate { done(result); });
            }
        }
    }
}
