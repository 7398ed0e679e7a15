using System;
using System.Collections.Generic;

namespace DrareVex.Kit
{
    // One module of the pack: what it is called, what it binds, needs and runs each frame, and what it
    // undoes when the world ends. A ModuleHost runs it.
    internal abstract class CyvaRoModule
    {
        internal ModuleHost Host { get; set; }

        internal abstract string Id { get; }
        internal abstract string DisplayName { get; }
        internal abstract string ModuleVersion { get; }
        internal abstract string SingleGuid { get; }
        internal abstract string EnabledDescription { get; }
        internal abstract string SwitchedOffNote { get; }
        internal abstract string UpdateTask { get; }
        internal abstract string LateUpdateTask { get; }
        internal abstract bool OneSectionInBundle { get; }

        internal abstract void BindSettings(ModuleSettings settings);

        // Adds the names of what could not be found: missing keeps the module off, missingOptional does not.
        internal abstract void Resolve(List<string> missing, List<string> missingOptional);

        internal abstract void Update();

        internal virtual void LateUpdate() { }

        internal abstract IEnumerable<Action> UndoSteps { get; }

        // Why the module stays off.
        internal virtual string DescribeMissing(IList<string> missing)
        {
            return "The game has changed, and these parts were not found: " + string.Join(", ", missing) + ". " + SwitchedOffNote;
        }

        internal bool IsOn => Host != null && Host.IsOn;

        internal void Guard(string task, Action work) => Host.Guard(task, work);
    }
}
