namespace Outfitter.Loadouts;

/// <summary>One catalogue food, with what it's worth. The template is from ObjectDB.</summary>
internal sealed class FoodInfo
{
    internal string Prefab = string.Empty;
    internal ItemDrop.ItemData Template;
    internal float Health;
    internal float Stamina;
    internal float Eitr;
}
