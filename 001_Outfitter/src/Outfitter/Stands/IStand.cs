namespace Outfitter.Stands;

/// <summary>An armour stand as the module sees it: who owns it, its places and what they hold, its records, access and pose.</summary>
internal interface IStand
{
    /// <summary>The stand's identity for caches, holds and "same stand" checks: the game's stand itself.</summary>
    object Key { get; }
    bool Valid { get; }
    bool IsOwner { get; }
    bool HasOwner { get; }
    long Owner { get; }
    /// <summary>Asks the owner to hand the stand over.</summary>
    void RequestOwn();
    void TakeOwnership();

    UnityEngine.Vector3 Position { get; }

    /// <summary>The game's places and, last, the trinket place.</summary>
    int Places { get; }
    bool Has(int place);
    /// <summary>The item a place holds; throws InvalidDataException on a record that can't be read.</summary>
    ItemDrop.ItemData Read(int place);
    void Write(int place, ItemDrop.ItemData item);
    void Clear(int place);
    /// <summary>Shows everybody what the place holds now.</summary>
    void Show(int place);

    int FitFor(ItemDrop.ItemData item);
    int FitForPrefab(string prefab);

    string GetString(string key);
    long GetLong(string key);
    void SetString(string key, string value);
    void SetLong(string key, long value);
    /// <summary>Sends the stand's record at once.</summary>
    void Send();

    /// <summary>Whether the ward lets the local player use it, and, when asked, whether they built it.</summary>
    bool MayUse(bool onlyBuiltByMe, bool flash = false);

    int Pose { get; }
    int PoseCount { get; }
    void SetPose(int pose);
}
