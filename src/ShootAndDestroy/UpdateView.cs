/*
 * Full-screen dimmed overlay showing a title, a 0 to 1 progress bar with a status line, and an
 * optional pair of action buttons. Callers drive it through SetTitle, SetProgress,
 * SetProgressVisible and ShowButtons or ClearButtons. Each frame it moves itself to the end of its
 * parent's children, so it stays drawn over siblings added later.
 */
using Godot;
using Engine;
using System;

namespace ShootAndDestroy;

public partial class UpdateView : ColorRect
{
    private readonly Label titleLabel;
    private readonly Label messageLabel;
    private readonly ProgressBar bar;
    private readonly HBoxContainer buttons = new();

    public UpdateView(string title)
    {
        Color = new Color(0, 0, 0, 0.92f);
        // Stop makes the overlay take mouse input, so controls underneath cannot be clicked while
        // it is shown.
        MouseFilter = MouseFilterEnum.Stop;
        SetAnchorsPreset(LayoutPreset.FullRect);

        CenterContainer center = UiFactory.CreateCenteredContainer(this);
        VBoxContainer box = UiFactory.CreateVBox(14, BoxContainer.AlignmentMode.Center);
        center.AddChild(box);

        titleLabel = UiFactory.CreateLabel(title, 22, true, null);
        box.AddChild(UiFactory.CreateCenterWrapper(titleLabel));

        bar = new ProgressBar
        {
            MinValue = 0,
            MaxValue = 1,
            Step = 0.001,
            ShowPercentage = false,
            CustomMinimumSize = new Vector2(360, 10),
        };
        box.AddChild(UiFactory.CreateCenterWrapper(bar));

        messageLabel = UiFactory.CreateLabel(AppHost.StringTable.aI(), 14, false, UiFactory.FaintColor);
        box.AddChild(UiFactory.CreateCenterWrapper(messageLabel));

        buttons.AddThemeConstantOverride(AppHost.StringTable.aCs(), 12);
        buttons.Alignment = BoxContainer.AlignmentMode.Center;
        // The row stays hidden until ShowButtons fills it.
        buttons.Visible = false;
        box.AddChild(UiFactory.CreateCenterWrapper(buttons));

        // This must run after messageLabel and bar are assigned, because it writes to both; it
        // replaces the label's first text with a translated message and starts the bar at zero.
        SetProgress(Translator.Translate(AppHost.StringTable.kV()), 0);
    }

    public override void _Process(double _delta)
    {
        Node? parent = GetParent();
        // Godot draws later siblings over earlier ones, so the overlay moves back to the last
        // index whenever another child lands after it; the index check skips the move on frames
        // where it is already last.
        if (parent is not null && GetIndex() != parent.GetChildCount() - 1)
        {
            parent.MoveChild(this, -1);
        }
    }

    public void SetTitle(string value) => titleLabel.Text = value;

    public void SetProgressVisible(bool value) => bar.Visible = value;

    public void SetProgress(string value, double progress)
    {
        messageLabel.Text = value;
        // Clamped to the bar's 0 to 1 range, so 1.4 shows as full and -0.2 as empty.
        bar.Value = Math.Clamp(progress, 0, 1);
    }

    public void ShowButtons(Action primary, Action secondary)
    {
        // Clearing first keeps repeated calls from stacking extra buttons.
        ClearButtons();
        buttons.AddChild(UiFactory.CreateButton(Translator.Translate(AppHost.StringTable.VR()), primary, 15, true, 180f, 38f, false));
        buttons.AddChild(UiFactory.CreateButton(Translator.Translate(AppHost.StringTable.GW()), secondary, 15, false, 140f, 38f, false));
        buttons.Visible = true;
    }

    public void ClearButtons()
    {
        foreach (Node child in buttons.GetChildren())
        {
            // Removing the button before QueueFree takes it out of the row at once, since freeing
            // waits for the end of the frame.
            buttons.RemoveChild(child);
            child.QueueFree();
        }

        buttons.Visible = false;
    }
}
