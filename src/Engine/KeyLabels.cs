/*
 * Turns an input code into a key label: codes from LogicalOffset up to Godot's special keys are
 * this program's own keys, and any other code is named by Godot's OS.GetKeycodeString.
 */
using Godot;

namespace Engine;

public static class KeyLabels
{
    public const int LogicalOffset = 1000;

    public static string KeyName(int code)
    {
        if (code >= LogicalOffset && code < (long)Key.Special)
        {
            // Example: 1009 gives offset 9 and the enter label; an unlisted 1042 gives the prefix
            // followed by 42.
            int offset = code - LogicalOffset;
            string text = offset switch
            {
                1 => AppHost.StringTable.key_escape(), 2 => AppHost.StringTable.key_tab(), 3 => AppHost.StringTable.key_backtab(),
                8 => AppHost.StringTable.key_back_space(), 9 => AppHost.StringTable.key_enter(),
                _ => AppHost.StringTable.key_code_prefix() + offset.ToString()
            };
            return Translator.Translate(text);
        }

        return OS.GetKeycodeString((Key)(long)code);
    }
}
