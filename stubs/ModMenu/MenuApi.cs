// Stand-in for ModMenu's MenuApi: rows registered per tab (choices, buttons, toggles, settings).
// Nothing is drawn: Rows(tab) lists a tab's rows, and the host-driving Choose, Press, Flip and Set
// use a row as a player would, honouring requireInGame, requireAlive, requireOwner and blockReason,
// and return the row's answer (what its callback returned, or why it is blocked).
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using Unity.Netcode;

namespace ModMenu;

public enum RowKind
{
    Choice,
    Button,
    Toggle,
    Setting,
}

public sealed class MenuRow
{
    public string Tab;
    public string Label;
    public RowKind Kind;
    public string[] Options;
    public string Note;
    public string Where;
    public bool RequireInGame;
    public bool RequireAlive;
    public bool RequireOwner;
    public Func<string> BlockReason;
    public ConfigEntryBase Entry;
    public string LastAnswer;

    internal Func<int, string> OnChoose;
    internal Func<string> OnPress;
    internal Func<bool> GetToggle;
    internal Func<bool, string> SetToggle;

    public override string ToString() => $"{Tab} / {Label} ({Kind})";
}

public static class MenuApi
{
    static readonly List<MenuRow> AllRows = new List<MenuRow>();

    public static IReadOnlyList<string> Tabs => AllRows.Select(r => r.Tab).Distinct().ToList();

    public static IReadOnlyList<MenuRow> Rows(string tab) => AllRows.Where(r => r.Tab == tab).ToList();

    public static MenuRow Find(string tab, string label) => AllRows.FirstOrDefault(r => r.Tab == tab && r.Label == label);

    public static void Clear() => AllRows.Clear();

    // ── registration ──

    public static void Choice(string tab, string label, string[] options, Func<int, string> onChoose,
        bool requireInGame = false, bool requireAlive = false, Func<string> blockReason = null,
        string note = null, string where = null)
    {
        Add(new MenuRow
        {
            Tab = tab, Label = label, Kind = RowKind.Choice, Options = options, OnChoose = onChoose,
            RequireInGame = requireInGame, RequireAlive = requireAlive, BlockReason = blockReason,
            Note = note, Where = where,
        });
    }

    public static void Button(string tab, string label, Func<string> onPress,
        bool requireInGame = false, bool requireAlive = false, Func<string> blockReason = null,
        string note = null, string where = null)
    {
        Add(new MenuRow
        {
            Tab = tab, Label = label, Kind = RowKind.Button, OnPress = onPress,
            RequireInGame = requireInGame, RequireAlive = requireAlive, BlockReason = blockReason,
            Note = note, Where = where,
        });
    }

    public static void Toggle(string tab, string label, Func<bool> get, Func<bool, string> set,
        bool requireInGame = false, bool requireAlive = false, Func<string> blockReason = null,
        string note = null, string where = null)
    {
        Add(new MenuRow
        {
            Tab = tab, Label = label, Kind = RowKind.Toggle, GetToggle = get, SetToggle = set,
            RequireInGame = requireInGame, RequireAlive = requireAlive, BlockReason = blockReason,
            Note = note, Where = where,
        });
    }

    // A row that edits a config entry; requireOwner: only the host may change it during a session.
    public static void Setting(string tab, ConfigEntryBase entry, string label = null, bool requireOwner = false,
        string where = null, string note = null)
    {
        Add(new MenuRow
        {
            Tab = tab, Label = label ?? entry.Definition.Key, Kind = RowKind.Setting, Entry = entry,
            RequireOwner = requireOwner, Note = note ?? entry.Description.Description, Where = where,
        });
    }

    // The tuning editor's rows: the builder runs now and the rows it registers join their tabs.
    public static void Tuning(Action build)
    {
        build?.Invoke();
    }

    // A row registered again under the same tab and label replaces the old one in place.
    static void Add(MenuRow row)
    {
        int at = AllRows.FindIndex(r => r.Tab == row.Tab && r.Label == row.Label);
        if (at >= 0) AllRows[at] = row;
        else AllRows.Add(row);
    }

    // ── host-driving ──

    public static string Choose(string tab, string label, int index)
    {
        MenuRow row = Get(tab, label, RowKind.Choice);
        if (index < 0 || index >= row.Options.Length) throw new ArgumentOutOfRangeException(nameof(index));
        return Answer(row, () => row.OnChoose(index));
    }

    // A button runs; a toggle flips.
    public static string Press(string tab, string label)
    {
        MenuRow row = Get(tab, label, null);
        if (row.Kind == RowKind.Toggle) return Flip(tab, label);
        if (row.Kind != RowKind.Button) throw new InvalidOperationException($"{row} can't be pressed");
        return Answer(row, () => row.OnPress());
    }

    public static string Flip(string tab, string label)
    {
        MenuRow row = Get(tab, label, RowKind.Toggle);
        return Answer(row, () => row.SetToggle(!row.GetToggle()));
    }

    // Sets a setting row from text as the config file would hold it (e.g. "250", "true", "Off").
    public static string Set(string tab, string label, string value)
    {
        MenuRow row = Get(tab, label, RowKind.Setting);
        return Answer(row, () =>
        {
            row.Entry.BoxedValue = TomlTypeConverter.ConvertToValue(value, row.Entry.SettingType);
            return row.Label + ": " + row.Entry.GetSerializedValue();
        });
    }

    static MenuRow Get(string tab, string label, RowKind? kind)
    {
        MenuRow row = Find(tab, label) ?? throw new KeyNotFoundException($"No row \"{label}\" in tab \"{tab}\"");
        if (kind.HasValue && row.Kind != kind.Value) throw new InvalidOperationException($"{row} is not a {kind.Value}");
        return row;
    }

    static string Answer(MenuRow row, Func<string> act)
    {
        string answer = Blocked(row) ?? act();
        row.LastAnswer = answer;
        return answer;
    }

    static string Blocked(MenuRow row)
    {
        GameNetcodeStuff.PlayerControllerB player =
            GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
        if ((row.RequireInGame || row.RequireAlive) && player == null) return "not in a game";
        if (row.RequireAlive && player.isPlayerDead) return "you're dead";
        if (row.RequireOwner)
        {
            NetworkManager nm = NetworkManager.Singleton;
            if (nm != null && nm.IsListening && !nm.IsServer) return "only the host can change this";
        }
        return row.BlockReason?.Invoke();
    }
}
