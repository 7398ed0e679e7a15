/*
 * Serializes Saved to JSON and writes it to FilePath; an empty FilePath writes nothing and returns
 * null.
 */
using CombatStats.Model;
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace CombatStats.Stats
{
    public sealed partial class CombatHistory
    {
        public string Save() { return FilePath.Length == 0 ? null : Storage.Write(FilePath, JsonConvert.SerializeObject(Saved)); }
    }
}
