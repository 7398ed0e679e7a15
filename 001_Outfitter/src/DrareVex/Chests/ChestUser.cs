/*
 * Wraps one mod's callbacks for the chest service. Nothing is cached: each property read calls the
 * mod's delegate again, so a changed setting or a replaced log takes effect on the next use. The
 * optional delegates fall back when null: claimsFar to ChestSettings.ClaimsFar, read afresh each
 * time, and reach to 0.
 */
using System;
using BepInEx.Logging;

namespace DrareVex.Chests
{
    /// <summary>One mod using the chest service: its name, its log, how it runs guarded work and whether it's on.</summary>
    internal sealed class ChestUser
    {
        private readonly Func<ManualLogSource> log;
        private readonly Action<string, Action> guard;
        private readonly Func<bool> isOn;
        private readonly Func<bool> claimsFar;
        private readonly Func<float> reach;

        /// <param name="claimsFar">Whether far chests are claimed; the service's setting where none is given.</param>
        /// <param name="reach">The mod's reach; 0 where none is given.</param>
        internal ChestUser(string name, Func<ManualLogSource> log, Action<string, Action> guard, Func<bool> isOn, Func<bool> claimsFar = null, Func<float> reach = null)
        {
            Name = name;
            this.log = log;
            this.guard = guard;
            this.isOn = isOn;
            this.claimsFar = claimsFar;
            this.reach = reach;
        }

        internal string Name { get; }

        internal ManualLogSource Log => log();

        /// <summary>Whether the mod may act now.</summary>
        internal bool IsOn => isOn();

        /// <summary>Whether far chests are claimed; the service's setting where the mod gives none.</summary>
        internal bool ClaimsFar => claimsFar == null ? ChestSettings.ClaimsFar : claimsFar();

        /// <summary>The mod's reach, 0 where it gives none.</summary>
        internal float Reach => reach == null ? 0f : reach();

        /// <summary>
        /// Passes the task name and the work to the mod's guard; the stacker uses this to run
        /// Settled when no claim is needed.
        /// </summary>
        internal void Guard(string task, Action work) => guard(task, work);
    }
}
