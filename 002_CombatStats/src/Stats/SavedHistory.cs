/*
 * Holds the saved history: recent encounters, an Overall encounter whose empty Result keeps Active
 * false, and session bookkeeping.
 */
using System.Collections.Generic;
using CombatStats.Model;

namespace CombatStats.Stats;

public sealed class SavedHistory
{
    public List<Encounter> Recent = [];
    public Encounter Overall = new() { Name = "Overall", Result = "" };
    public double ResetTime;
    public List<string> Accounted = [];
    public string Session = "";
    public List<string> Sessions = [];
}
