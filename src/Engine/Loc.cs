/*
 * Looks up the few texts that GameSettings needs while it is being built, before Translator can
 * read the settings: a key names the text, and an unknown key comes back as it is.
 */
namespace Engine;

/// <summary>Key-based text lookup for settings defaults.</summary>
public static class Loc
{
    /// <summary>
    /// "player_default_name" gives the default player name, which starts with
    /// StringTable.NamePrefix so NameSetupView can tell that no name was chosen yet.
    /// </summary>
    public static string T(string key) => key == "player_default_name" ? AppHost.StringTable.NamePrefix : key;
}
