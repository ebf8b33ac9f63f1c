/*
 * Lazily creates and caches three system fonts for the user interface, each one on the first read
 * of its property.
 */
using Godot;

namespace Engine;

public static class UiFonts
{
    private static Font bold;

    private static Font regular;

    private static Font mono;

    /// <summary>
    /// SystemFont uses the first installed name in the list; every font here uses grayscale
    /// antialiasing.
    /// </summary>
    private static SystemFont CreateFont(int weight, params string[] names)
    {
        return new SystemFont
        {
            FontNames = names,
            FontWeight = weight,
            Antialiasing = TextServer.FontAntialiasing.Gray
        };
    }

    public static Font Bold
    {
        get
        {
            Font result;
            // The assignment inside the test reads the cached field once, and the font is created
            // only while that field is null.
            if ((result = bold) == null)
            {
                // Bold and Regular share one name list and differ only in weight, 700 against 400.
                result = (bold = CreateFont(700, AppHost.StringTable.aDh(), AppHost.StringTable.aDI(), AppHost.StringTable.aDi(), AppHost.StringTable.aDJ(), AppHost.StringTable.aDj(), AppHost.StringTable.aDK(), AppHost.StringTable.aDk()));
            }
            return result;
        }
    }

    public static Font Regular
    {
        get
        {
            Font result;
            if ((result = regular) == null)
            {
                result = (regular = CreateFont(400, AppHost.StringTable.aDh(), AppHost.StringTable.aDI(), AppHost.StringTable.aDi(), AppHost.StringTable.aDJ(), AppHost.StringTable.aDj(), AppHost.StringTable.aDK(), AppHost.StringTable.aDk()));
            }
            return result;
        }
    }

    public static Font Mono
    {
        get
        {
            Font result;
            if ((result = mono) == null)
            {
                // Mono has its own name list and also uses weight 700.
                result = (mono = CreateFont(700, AppHost.StringTable.aDL(), AppHost.StringTable.aDl(), AppHost.StringTable.aDM(), AppHost.StringTable.aDm()));
            }
            return result;
        }
    }
}
