// Stand-in for the game (global namespace): the game state that the plug-in reads and the host sets, the
// proto tables with their icons from Resources, and the plain tip, shown on the console.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>The game's preload; done once it has finished.</summary>
public static class VFPreload
{
    public static bool done;
}

public static class GameConfig
{
    /// <summary>The game's own achievement folder.</summary>
    public static string achievementFolder;
}

public enum AccountPlatform { Standalone, Steam }

/// <summary>The signed-in account; none while the user id is 0.</summary>
public sealed class AccountData
{
    public static AccountData me = new AccountData();

    public AccountPlatform platform;
    public ulong userId;
    public bool isNull => userId == 0;
}

public static class GameMain
{
    /// <summary>The loaded game, null when none is loaded.</summary>
    public static GameData data;
}

public sealed class GameData
{
    public GameDesc gameDesc = new GameDesc();
}

public sealed class GameDesc
{
    public bool isSandboxMode;
}

public class Proto
{
    public int ID;
    public string iconPath;
    private Sprite _iconSprite;

    /// <summary>Loaded from Resources on first use, as the game's protos do.</summary>
    public Sprite iconSprite
    {
        get
        {
            if (_iconSprite == null && iconPath != null) _iconSprite = Resources.Load<Sprite>(iconPath);
            return _iconSprite;
        }
    }
}

public sealed class ItemProto : Proto { }

public sealed class AchievementProto : Proto
{
    public string name, description;
}

/// <summary>A proto table that the host fills.</summary>
public sealed class ProtoTable<T> : List<T> where T : Proto
{
    /// <summary>The proto of that id, or null.</summary>
    public T Select(int id) => Find(proto => proto.ID == id);
}

public static class LDB
{
    public static readonly ProtoTable<ItemProto> items = new ProtoTable<ItemProto>();
    public static readonly ProtoTable<AchievementProto> achievements = new ProtoTable<AchievementProto>();
}

public static class UIRealtimeTip
{
    public static void Popup(string text, bool sound) { Console.WriteLine("[Tip] " + text); }
}
