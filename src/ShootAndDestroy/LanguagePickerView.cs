/*
 * Builds a full-screen black view with a centred title, a subtitle, one button per language and a
 * faint footer. Pressing a button calls onSelected with that language's index, 0 to 2; the view
 * does nothing else itself.
 */
using System;
using Engine;
using Godot;

namespace ShootAndDestroy;

public partial class LanguagePickerView : ColorRect
{
    public LanguagePickerView(Action<int> onSelected)
    {
        Color = Colors.Black;
        SetAnchorsPreset(LayoutPreset.FullRect);
        CenterContainer center = UiFactory.CreateCenteredContainer(this);
        VBoxContainer column = UiFactory.CreateVBox(16, BoxContainer.AlignmentMode.Center);
        center.AddChild(column);
        column.AddChild(UiFactory.CreateCenterWrapper(UiFactory.CreateLabel(AppHost.StringTable.aCT(), 48, true)));
        column.AddChild(UiFactory.CreateSpacer(34));
        column.AddChild(UiFactory.CreateCenterWrapper(UiFactory.CreateLabel(AppHost.StringTable.aCt(), 20, true)));
        column.AddChild(UiFactory.CreateSpacer(12));
        for (int index = 0; index < 3; index++)
        {
            // Copying index gives each callback its own value; capturing the loop variable would
            // pass 3 to every one.
            int language = index;
            column.AddChild(UiFactory.CreateCenterWrapper(UiFactory.CreateButton(Translator.Tokens[index], () => onSelected(language), 20, index == 0, 360)));
        }
        column.AddChild(UiFactory.CreateCenterWrapper(UiFactory.CreateLabel(AppHost.StringTable.aCU(), 12, false, UiFactory.FaintColor)));
    }
}
