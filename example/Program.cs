// The start: builds the world, loads the plug-ins and runs typed commands, one a line, until the
// input ends. `help` lists the commands. With --host or --join it is one of two games on 127.0.0.1,
// and it keeps running frames while it waits for a command, so that it answers the other game.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;

namespace Example;

/// <summary>
/// Main parses the options, builds the world and hands each typed line to Run. Run picks a helper
/// by the command's first word and returns its text. Helpers report bad input by throwing
/// ArgumentException, FormatException or IndexOutOfRangeException, and the read loop in Main prints
/// these as an error line and keeps going.
/// </summary>
public static class Program
{
    /// <summary>
    /// Only the help case returns this text, with a newline added. It returns before Run's closing
    /// frame. The raw literal's indentation is cut back to the closing quotes, so each line starts
    /// at the "Options" column.
    /// </summary>
    const string Help = """
        Options: [--folder DIR] [--host [PORT] | --join [PORT]] [--player ID NAME]   (port 2456 on 127.0.0.1)
                 [--far-fetched METRES]   hosting: the server's Far Fetched hands chests out this far (0: no server modules)
        Commands (each runs at least one frame):
          key [Ctrl+][Alt+][Shift+]KEY   press a key, e.g. key F11, key Alt+Shift+E
          hold KEY | release KEY          hold a key down across commands (e.g. hold RightAlt), let it go
          click LABEL | rclick LABEL      click or right-click a shown control by its label (the last one shown);
                                          a grid cell: cell X,Y (the window's), my cell X,Y, inventory cell X,Y, chest cell X,Y;
                                          an item's icon: item NAME (e.g. item Wood); LABEL #N: the N-th so labelled
          type LABEL = TEXT               type into a shown field found by its placeholder or text, or the first after a label
          drag A > B                      drag one shown element onto another (or let go over one that takes no drop)
          wheel N [LABEL]                 turn the mouse wheel for a frame (positive is up), the pointer over LABEL if given;
                                          says how far the camera is, which the wheel zooms when the game gets it
          hover [LABEL]                   rest the pointer on a shown element (no label: on nothing)
          wait SECONDS                    let game time pass
          show                            print what is on screen (not what a list's frame hides), the messages and an open IMGUI window
          look NAME                       look at an object (stand 1, chest 2, Boar ...); look alone: at nothing
          open CHEST | close              open a chest's window (chest 1 ...), close it
          mark CHEST open|look only|keep out [mods may]   mark a chest yours and say what other players may do with it
          reserve CHEST                   reserve a chest: the chest library's jobs leave it alone unless allowed
          setup CHEST = TEXT              write a chest's setup note (e.g. setup chest 2 = picks1|+i:$item_wood)
          give ITEM [N]                   put N of an item (Wood, $item_wood or Wood's shown name) into your inventory
          equip ITEM                      equip an item you carry
          console TEXT                    run a console command and print what it says
          destroy NAME                    destroy a built piece (stand 1, chest 2 ...) and say what it dropped
          hit CREATURE AMOUNT [KIND]      you hit a creature (slash by default; fire burns, poison poisons)
          burn CREATURE AMOUNT            you set a creature on fire
          poison CREATURE AMOUNT          you poison a creature
          attack CREATURE AMOUNT          a creature hits you
          heal AMOUNT                     you are healed
          set [SECTION.]KEY = VALUE       change a setting as the configuration manager would
          clipboard [= TEXT]              print the clipboard, or put TEXT on it (\n and \t for line breaks and tabs)
          settings                        open (or close) the configuration manager's window and print what it drew
          quit                            leave the world
        """;

    public static int Main(string[] args)
    {
        // The folder is the argument after --folder. If --folder is missing or is the last
        // argument, FirstOrDefault gives null and each process gets its own temp folder named by
        // its id, for example example-1234, so two games started side by side don't share files.
        var folder = args.SkipWhile(x => x != "--folder").Skip(1).FirstOrDefault()
            ?? Path.Combine(Path.GetTempPath(), "example-" + Environment.ProcessId);
        // Port gives null when the option is absent, so host and join both null means the game
        // runs alone with no network.
        int? host = Port(args, "--host"), join = Port(args, "--join");
        // Without --player, a joining game is player 8 named Bob and any other game is player 7
        // named Ann, so a host and a guest started with no names still differ. Only a game that
        // doesn't join is built as the server.
        var player = Array.IndexOf(args, "--player");
        var world = World.Build(folder, player >= 0 ? long.Parse(args[player + 1]) : join != null ? 8 : 7,
            player >= 0 ? args[player + 2] : join != null ? "Bob" : "Ann", server: join == null);
        world.LoadPlugins();
        // The limit is only applied when world.Net carries ServerModules. A value of zero or less
        // removes that component, which gives the help text's "0: no server modules".
        var far = Array.IndexOf(args, "--far-fetched");
        if (far >= 0 && world.Net.GetComponent<ServerModules>() is { } modules)
        {
            modules.m_farFetchedLimit = float.Parse(args[far + 1], System.Globalization.CultureInfo.InvariantCulture);
            if (modules.m_farFetchedLimit <= 0) UnityEngine.Object.Destroy(modules);
        }
        // Host runs before join, so giving both options tries both in that order. Only I/O and
        // socket errors are caught here: the world is left and the exit code is 1.
        try
        {
            if (host is int listen) world.Host(listen);
            if (join is int port) world.Join(port);
        }
        catch (Exception e) when (e is IOException || e is System.Net.Sockets.SocketException)
        {
            System.Console.WriteLine("Error: " + e.Message);
            world.Quit();
            return 1;
        }
        // One frame passes before the greeting is printed and before the first command is read.
        world.Wait(Time.deltaTime);
        System.Console.WriteLine($"World {World.WorldId} with {world.Me.GetPlayerName()}; files under {folder}. Loaded: "
            + string.Join(", ", world.Plugins.Select(x => x.Info.Metadata.Name)) + ". Type help for the commands."
            + (host != null ? $"\nHosting the world on 127.0.0.1:{host}." : join != null ? $"\nJoined the host on 127.0.0.1:{join}." : ""));
        // When networked, lines come through Next, which keeps frames running between commands.
        // Otherwise ReadLine blocks and no frame runs until a command arrives. The loop ends on
        // null (end of input, or the host gone) or on a line that trims to exactly quit. "quit
        // now" goes on to Run, which throws its unknown-command error.
        var networked = host != null || join != null;
        string line;
        while ((line = networked ? Next(world) : System.Console.ReadLine()) != null && line.Trim() != "quit")
        {
            // Blank lines and lines whose first non-space character is # are skipped, so a script
            // fed on standard input can carry comments.
            if (line.Trim().Length == 0 || line.TrimStart().StartsWith('#')) continue;
            // Only these three kinds of error are printed before the loop continues. For example,
            // "hit Boar" with no amount gives Amount's ArgumentException, and "wheel" alone gives
            // an IndexOutOfRangeException from words[1]. Any other exception leaves Main.
            try { System.Console.Write(Run(world, line.Trim())); }
            catch (Exception e) when (e is ArgumentException || e is FormatException || e is IndexOutOfRangeException)
            {
                System.Console.WriteLine("Error: " + e.Message);
            }
        }
        // This runs both after quit and when input ends.
        world.Quit();
        System.Console.WriteLine("Left the world.");
        return 0;
    }

    /// <summary>
    /// There are three outcomes. If the option is absent, the result is null. If the next argument
    /// parses as a number, that number is the port. If there is no next argument or it isn't a
    /// number, the result is ZNet.DefaultPort. For example, "--host --player 3 Ann" hosts on the
    /// default port, because "--player" doesn't parse.
    /// </summary>
    static int? Port(string[] args, string option)
    {
        var at = Array.IndexOf(args, option);
        return at < 0 ? null : at + 1 < args.Length && int.TryParse(args[at + 1], out var port) ? port : ZNet.DefaultPort;
    }

    /// <summary>
    /// The queue is created on the first call of Next. A background thread fills it, and the main
    /// thread takes from it.
    /// </summary>
    static BlockingCollection<string> lines;

    /// <summary>The next typed line; frames run while none is there, and other players coming or leaving are told. None once the host is gone.</summary>
    static string Next(World world)
    {
        // The reader thread is started only once. As a background thread it doesn't keep the
        // process alive while blocked in ReadLine after Main returns. CompleteAdding at end of
        // input lets IsCompleted turn true once every queued line has been taken.
        if (lines == null)
        {
            lines = new BlockingCollection<string>();
            new System.Threading.Thread(() =>
            {
                string typed;
                while ((typed = System.Console.ReadLine()) != null) lines.Add(typed);
                lines.CompleteAdding();
            }) { IsBackground = true }.Start();
        }
        string line = null;
        // TryTake with no timeout returns at once, so each pass either takes a line or runs one
        // frame and prints the news. The loop stops when world.Net is destroyed; the check comes
        // before TryTake, so no line is taken in that case.
        while (world.Net && !lines.TryTake(out line))
        {
            if (lines.IsCompleted) return null;
            world.Wait(Time.deltaTime);
            System.Console.Write(world.News());
        }
        // A line is returned only while the network object still exists. Otherwise line stayed
        // null and the session ends.
        if (world.Net) return line;
        // The game logged out when its host went: this session ends as quit ends it.
        System.Console.Write(world.News() + "The host is gone: you are back at the main menu.\n");
        return null;
    }

    /// <summary>Runs one command and returns what it did.</summary>
    public static string Run(World world, string line)
    {
        // Main passes a trimmed line that isn't empty, so words[0] exists. rest is everything
        // after the first word, trimmed, with its inner spaces kept.
        var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var rest = line.Substring(words[0].Length).Trim();
        string said;
        // Only the command word is lowered. Arguments keep their case, and most lookups below
        // compare them ignoring case.
        switch (words[0].ToLowerInvariant())
        {
            case "help": return Help + "\n";
            case "key": said = Key(world, rest); break;
            case "hold": Input.Press(KeyOf(rest)); said = $"Holding {rest}."; break;
            case "release": Input.Release(KeyOf(rest)); said = $"Let go of {rest}."; break;
            // After one frame, the command looks for the label among shown elements first. Only
            // when none matches and an IMGUI button or toggle with that label was drawn does it
            // click the drawn one; otherwise Shown.Click handles it.
            case "click": world.Wait(Time.deltaTime); said = Shown.Find(rest) == null && Drawn(rest) is >= 0 and var at ? ClickDrawn(world, at) : Shown.Click(rest, false); break;
            case "rclick": world.Wait(Time.deltaTime); said = Shown.Click(rest, true); break;
            case "hover": said = Shown.Hover(rest); break;
            case "wheel": said = Wheel(world, words[1], string.Join(' ', words.Skip(2))); break;
            // wait returns straight away, without Run's closing frame, and echoes the seconds as
            // typed.
            case "wait": world.Wait(double.Parse(words[1], System.Globalization.CultureInfo.InvariantCulture)); return $"Waited {words[1]} s.\n";
            case "type": world.Wait(Time.deltaTime); said = Shown.Type(rest); break;
            case "drag": world.Wait(Time.deltaTime); said = Shown.Drag(rest); break;
            // GUI.Drawn is emptied before the frame, so the screen listing holds only what that
            // frame drew.
            case "show": GUI.Drawn.Clear(); world.Wait(Time.deltaTime); return Shown.Screen();
            case "look": said = Look(world, rest); break;
            case "open": said = Open(world, rest); break;
            case "close":
                InventoryGui.instance.Hide();
                said = "Closed the chest's window.";
                break;
            case "mark": said = Mark(world, rest); break;
            case "reserve": said = Reserve(world, rest); break;
            case "setup": said = Setup(world, rest); break;
            case "give":
                // A count is read only when there are at least three words and the last one
                // parses. "give Wood 5" gives 5 of "Wood". "give Fine Wood" keeps "Fine Wood"
                // whole. "give 5" looks for an item named "5".
                var count = 1;
                var counted = words.Length > 2 && int.TryParse(words[^1], out count);
                var given = World.NewItem(Item(counted ? rest[..rest.LastIndexOf(' ')].Trim() : rest).name, counted ? count : 1);
                said = $"Gave you {given.m_stack} {Named(given)}";
                // The ending of the reply follows AddItem's result.
                said += world.Me.GetInventory().AddItem(given) ? "." : "; not all of it fitted.";
                break;
            case "equip": said = Equip(world, rest); break;
            case "console": said = Console(world, rest); break;
            case "destroy": said = Destroy(world, rest); break;
            case "hit": said = Strike(world, world.Me, Creature(world, words[1]), Amount(words), words.Length > 3 ? words[3] : "slash"); break;
            case "burn": said = Strike(world, world.Me, Creature(world, words[1]), Amount(words), "fire"); break;
            case "poison": said = Strike(world, world.Me, Creature(world, words[1]), Amount(words), "poison"); break;
            case "attack": said = Strike(world, Creature(world, words[1]), world.Me, Amount(words), "blunt"); break;
            case "heal":
                world.Me.Heal(float.Parse(words[1], System.Globalization.CultureInfo.InvariantCulture));
                said = $"You are healed: health {world.Me.GetHealth():0.#}.";
                break;
            case "set": said = Set(world, rest); break;
            case "clipboard":
                // "clipboard = a\nb" stores a real line break in place of the typed \n. The reply
                // escapes breaks and tabs again, so it stays on one line.
                if (rest.StartsWith('=')) GUIUtility.systemCopyBuffer = rest[1..].Trim().Replace("\\n", "\n").Replace("\\t", "\t");
                said = "Clipboard: " + GUIUtility.systemCopyBuffer.Replace("\n", "\\n").Replace("\t", "\\t");
                break;
            case "settings":
                // The manager is found among the loaded plug-ins by its GUID. One frame lets the
                // window draw before GUI.Drawn is listed.
                var manager = (ConfigurationManager.ConfigurationManager)BepInEx.Bootstrap.Chainloader.PluginInfos[ConfigurationManager.ConfigurationManager.GUID].Instance;
                manager.DisplayingWindow = !manager.DisplayingWindow;
                world.Wait(Time.deltaTime);
                return (manager.DisplayingWindow ? "Opened the settings window:\n" + string.Concat(GUI.Drawn.Select(x => "  " + x + "\n")) : "Closed the settings window.\n");
            // Main's loop catches this and prints the message.
            default: throw new ArgumentException($"Unknown command \"{words[0]}\"; type help.");
        }
        // Every case that breaks out of the switch gets one more frame after its effect before the
        // reply returns.
        world.Wait(Time.deltaTime);
        return said + "\n";
    }

    /// <summary>
    /// This is the item's shown name, taken from its localized name token.
    /// </summary>
    static string Named(ItemDrop.ItemData item) => Localization.instance.Localize(item.m_shared.m_name);

    /// <summary>The catalogue's item by prefab name, $item_ token or shown name.</summary>
    static GameObject Item(string name) =>
        ObjectDB.instance.m_items.FirstOrDefault(x => Is(x.name, name) || Is(x.GetComponent<ItemDrop>().m_itemData.m_shared.m_name, name)
            || Is(Localization.instance.Localize(x.GetComponent<ItemDrop>().m_itemData.m_shared.m_name), name))
        ?? throw new ArgumentException($"No item \"{name}\".");

    /// <summary>
    /// Ordinal, case-ignoring equality, used wherever the user names something.
    /// </summary>
    static bool Is(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    /// <summary>An object of the world by name: stand N, chest N or a creature.</summary>
    static GameObject Thing(World world, string name)
    {
        // Only two words where the second is a number, such as "chest 2", count as numbered.
        // Numbers start at 1.
        var words = name.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 2 && int.TryParse(words[1], out var n) && (Is(words[0], "stand") || Is(words[0], "chest")))
        {
            var all = Is(words[0], "stand") ? world.Stands.Cast<Component>().ToList() : world.Chests.Cast<Component>().ToList();
            // A destroyed entry fails the all[n - 1] check and gets the same error as a number out
            // of range. For example, "chest 3" with two chests gives "No chest 3; there are 2."
            return n >= 1 && n <= all.Count && all[n - 1] ? all[n - 1].gameObject
                : throw new ArgumentException($"No {words[0]} {n}; there are {all.Count}.");
        }
        // Any other name is treated as a creature. Creature throws its own error listing the known
        // names.
        return Creature(world, name).gameObject;
    }

    /// <summary>
    /// This throws when the named thing has no Container.
    /// </summary>
    static Container Chest(World world, string name) => Thing(world, name).GetComponent<Container>() ?? throw new ArgumentException($"{name} is no chest.");

    static string Look(World world, string name)
    {
        // An empty name clears what the player hovers. Otherwise the found object becomes the
        // hovered one.
        world.Me.m_hovering = name.Length == 0 ? null : Thing(world, name);
        var stand = name.Length == 0 ? null : world.Me.m_hovering.GetComponent<ArmorStand>();
        // For an armor stand, the reply counts the slots that have an attachment.
        var held = stand ? $" It holds {Enumerable.Range(0, stand.m_slots.Count).Count(stand.HaveAttachment)} pieces." : "";
        return name.Length == 0 ? "You look at nothing." : $"You look at {name} ({world.Me.m_hovering.name}).{held}";
    }

    // As the game opens a chest: at once when this game has it, else it asks the chest's owner.
    static string Open(World world, string name)
    {
        // When this game owns the chest, the window is shown at once. Otherwise the open request
        // goes to the chest's owner, and WaitFor is given 3 as its limit while it waits for the
        // window to appear.
        var chest = Chest(world, name);
        if (chest.IsOwner()) InventoryGui.instance.Show(chest);
        else
        {
            chest.GetComponent<ZNetView>().InvokeRPC("RPC_RequestOpen", world.Me.GetPlayerID());
            world.WaitFor(InventoryGui.IsVisible, 3);
        }
        world.Wait(Time.deltaTime);
        // The reply lists the contents in grid order, or says the chest didn't open if the window
        // isn't visible.
        return !InventoryGui.IsVisible() ? $"{name} did not open."
            : $"Opened {name}: " + string.Join(", ", chest.GetInventory().GetAllItemsInGridOrder().Select(x => $"{x.m_stack} {Named(x)}")) + ".";
    }

    // As the pack's chest-marking mod does: the chest's own record holds who marked it, their name and
    // what the others may do (0 open, 1 look only, 2 keep out; 4: mods may reach it all the same).
    static string Mark(World world, string text)
    {
        // Parsing works from the end. " mods may" is cut off first, then the trailing choice.
        // "chest 2 look only mods may" gives mods true, choice 1 and name "chest 2", so access is
        // 1 | 4 = 5.
        var choices = new[] { "open", "look only", "keep out" };
        var mods = text.EndsWith(" mods may", StringComparison.OrdinalIgnoreCase);
        text = mods ? text[..^" mods may".Length].Trim() : text;
        var choice = Array.FindIndex(choices, x => text.EndsWith(" " + x, StringComparison.OrdinalIgnoreCase));
        if (choice < 0) throw new ArgumentException("Write mark CHEST open|look only|keep out [mods may].");
        var name = text[..^(choices[choice].Length + 1)].Trim();
        var view = Chest(world, name).GetComponent<ZNetView>();
        // Only the owning game writes the record. Elsewhere the command changes nothing and asks
        // for the chest to be opened first.
        if (!view.IsOwner()) return $"{name} is in another game's hands; open it first.";
        var zdo = view.GetZDO();
        zdo.Set("modprojects.drarevex.mine".GetStableHashCode(), world.Me.GetPlayerID());
        zdo.Set("modprojects.drarevex.minename", world.Me.GetPlayerName());
        zdo.Set("modprojects.drarevex.mineaccess", choice | (mods ? 4 : 0));
        // ZDOMan is asked to send the changed record at once.
        ZDOMan.instance.ForceSendZDO(zdo.m_uid);
        return $"Marked {name} yours: others {choices[choice]}{(mods ? ", mods may reach it" : "")}.";
    }

    // As the maker's other chest mods do: the chest's record says it is reserved, or holds its setup note.
    static string Reserve(World world, string name)
    {
        var view = Chest(world, name).GetComponent<ZNetView>();
        if (!view.IsOwner()) return $"{name} is in another game's hands; open it first.";
        // The key is hashed with GetStableHashCode, as the owner key in Mark is, and the value
        // stored is true.
        view.GetZDO().Set(DrareVex.Chests.ChestReserve.Key.GetStableHashCode(), true);
        ZDOMan.instance.ForceSendZDO(view.GetZDO().m_uid);
        return $"Reserved {name}.";
    }

    static string Setup(World world, string text)
    {
        // The split happens at the first '=' only, so the note itself may hold '=' signs.
        var parts = text.Split('=', 2, StringSplitOptions.TrimEntries);
        if (parts.Length != 2) throw new ArgumentException("Write setup CHEST = TEXT.");
        return DrareVex.Chests.ChestSetup.Write(Chest(world, parts[0]), parts[1]) ? $"Set {parts[0]} up: {parts[1]}"
            : $"{parts[0]} is in another game's hands (open it first), or the note is too long.";
    }

    static string Equip(World world, string name)
    {
        // The item is matched by its shared name token, so any of the accepted spellings finds the
        // carried copies.
        var shared = Item(name).GetComponent<ItemDrop>().m_itemData.m_shared.m_name;
        // Ordering by m_equipped puts unequipped copies (false) first, so a spare copy is
        // preferred over the one already worn.
        var item = world.Me.GetInventory().GetAllItems().Where(x => x.m_shared.m_name == shared).OrderBy(x => x.m_equipped).FirstOrDefault()
            ?? throw new ArgumentException($"You carry no {name}.");
        return world.Me.EquipItem(item) ? $"You equip {Named(item)}." : $"{Named(item)} can't be equipped.";
    }

    static string Console(World world, string text)
    {
        // The buffer's length before the command marks where its output starts. After one frame,
        // only the lines added since then are returned.
        var from = world.Terminal.m_chatBuffer.Count;
        world.Terminal.TryRunCommand(text);
        world.Wait(Time.deltaTime);
        return $"Ran \"{text}\"." + string.Concat(world.Terminal.m_chatBuffer.Skip(from).Select(x => "\n  " + x));
    }

    // As the player removes a piece: a chest is asked whether it may go, then the game destroys it (WearNTear.Destroy);
    // what it dropped is what lies on the ground since.
    static string Destroy(World world, string name)
    {
        var piece = Thing(world, name).GetComponent<WearNTear>() ?? throw new ArgumentException($"{name} is no built piece.");
        if (piece.GetComponent<Container>() is { } chest && !chest.CanBeRemoved()) return $"{name} can't be removed now.";
        // Every item on the ground is recorded before the piece is destroyed. After one frame, the
        // drops not in that set are what the piece left, and "nothing" is reported when there are
        // none.
        var before = UnityEngine.Object.FindObjectsOfType<ItemDrop>().ToHashSet();
        piece.Destroy();
        world.Wait(Time.deltaTime);
        var dropped = UnityEngine.Object.FindObjectsOfType<ItemDrop>().Where(x => !before.Contains(x)).Select(x => $"{x.m_itemData.m_stack} {Named(x.m_itemData)}");
        return $"Destroyed {name}; it dropped: {string.Join(", ", dropped.DefaultIfEmpty("nothing"))}.";
    }

    /// <summary>
    /// The amount is the third word, parsed with the invariant culture, so "2.5" reads the same on
    /// any system locale.
    /// </summary>
    static float Amount(string[] words) => words.Length > 2
        ? float.Parse(words[2], System.Globalization.CultureInfo.InvariantCulture)
        : throw new ArgumentException("Give an amount.");

    /// <summary>
    /// With no match, FirstOrDefault returns the default pair, whose Value is null. The ?? then
    /// throws, listing the known creature keys.
    /// </summary>
    static Character Creature(World world, string name) =>
        world.Creatures.FirstOrDefault(x => string.Equals(x.Key, name, StringComparison.OrdinalIgnoreCase)).Value
        ?? throw new ArgumentException($"No creature \"{name}\"; there are {string.Join(", ", world.Creatures.Keys)}.");

    static string Strike(World world, Character attacker, Character target, float amount, string kind)
    {
        // A creature that has been destroyed tests false and gets no hit.
        if (!target) return "It is gone.";
        var before = target.GetHealth();
        target.Damage(World.Hit(attacker, amount, kind));
        // A target another game owns takes the hit there; its health comes back with its object.
        if (!target.IsOwner() && amount > 0) world.WaitFor(() => !target || target.GetHealth() != before, 3);
        // The reply uses "you" when the target is this game's player; otherwise it names the
        // creature.
        var name = target == world.Me ? "you" : Localization.instance.Localize(target.m_name);
        var by = attacker == world.Me ? "You hit" : Localization.instance.Localize(attacker.m_name) + " hits";
        // A target gone after the hit shows health 0 and counts as dead.
        return $"{by} {name} for {amount} {kind}: health {before:0.#} -> {(target ? target.GetHealth() : 0):0.#}"
            + (!target || target.IsDead() ? ", dead." : ".");
    }

    static string Key(World world, string chord)
    {
        // Every part but the last is a modifier, mapped to its left-hand key. For "Alt+Shift+E",
        // LeftAlt and LeftShift are pressed, E is tapped, one frame runs with both held, and then
        // both are released.
        var parts = chord.Split('+', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (parts.Length == 0) throw new ArgumentException("Name a key.");
        var mods = parts[..^1].Select(x => x.ToLowerInvariant() switch
        {
            "ctrl" or "control" => KeyCode.LeftControl,
            "alt" => KeyCode.LeftAlt,
            "shift" => KeyCode.LeftShift,
            _ => throw new ArgumentException($"Unknown modifier \"{x}\"."),
        }).ToList();
        var key = KeyOf(parts[^1]);
        foreach (var mod in mods) Input.Press(mod);
        Input.Tap(key);
        world.Wait(Time.deltaTime);
        foreach (var mod in mods) Input.Release(mod);
        return $"Pressed {chord}.";
    }

    /// <summary>
    /// Key names match ignoring case. None is rejected like an unknown name.
    /// </summary>
    static KeyCode KeyOf(string name) => Enum.TryParse<KeyCode>(name, true, out var key) && key != KeyCode.None ? key
        : throw new ArgumentException($"Unknown key \"{name}\".");

    // The wheel turns for one frame, in which the game reads it (the camera for its zoom).
    static string Wheel(World world, string amount, string over)
    {
        // The amount is parsed with the invariant culture. With a label, Shown.Scroll handles the
        // pointer and gives the reply text.
        var delta = float.Parse(amount, System.Globalization.CultureInfo.InvariantCulture);
        var said = over.Length > 0 ? Shown.Scroll(over, delta) : $"Turned the wheel by {delta}.";
        Input.mouseScrollDelta = new Vector2(0, delta);
        world.Wait(Time.deltaTime);
        // The camera distance is reported after the frame, or 0 when there is no GameCamera.
        return said + $" The camera is {UnityEngine.Object.FindObjectOfType<GameCamera>()?.m_distance ?? 0:0.#} m away.";
    }

    /// <summary>The line of the last IMGUI button or toggle drawn with label ([ ] marks aside), or -1.</summary>
    static int Drawn(string label) => GUI.Drawn.FindLastIndex(x => string.Equals(DrawnText(x)?.Trim(), label, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// "[x] Auto" and "[ ] Auto" give " Auto", which is a toggle's label with the mark cut off.
    /// "[Save]" gives "Save". Any other line gives null, so it never matches a label.
    /// </summary>
    static string DrawnText(string line) => !line.StartsWith('[') ? null : line.StartsWith("[x]") || line.StartsWith("[ ]") ? line[3..] : line.EndsWith(']') ? line[1..^1] : null;

    static string ClickDrawn(World world, int at)
    {
        // The drawn text and its line index both go to GUI.Click. The wait afterwards lets the
        // click be handled before the reply.
        var text = DrawnText(GUI.Drawn[at]);
        GUI.Click(text, at);
        world.Wait(Time.deltaTime);
        return $"Clicked \"{text.Trim()}\".";
    }

    static string Set(World world, string text)
    {
        var parts = text.Split('=', 2, StringSplitOptions.TrimEntries);
        if (parts.Length != 2) throw new ArgumentException("Write set KEY = VALUE.");
        // A setting matches on "Section.Key" or the bare Key, with exact case. The first match
        // across all loaded plug-ins wins.
        var entry = world.Plugins.SelectMany(x => x.Config.Entries)
            .FirstOrDefault(x => parts[0] == x.Definition.Section + "." + x.Definition.Key || parts[0] == x.Definition.Key)
            ?? throw new ArgumentException($"No setting \"{parts[0]}\".");
        entry.SetSerializedValue(parts[1]);
        // The reply reads the value back after SetSerializedValue, so it shows the stored form
        // rather than the typed text.
        return $"{entry.Definition.Section}.{entry.Definition.Key} = {entry.GetSerializedValue()}";
    }
}
