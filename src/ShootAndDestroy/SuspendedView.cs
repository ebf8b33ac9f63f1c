/*
 * Builds a blocking overlay for a suspended account: a dark full-screen panel with a centered card
 * that holds translated texts, an invite button and copyable invite field, the case id from
 * Settings2.Shared, a key entry row and a recheck button. A key can be sent with the button or by
 * pressing Enter in the field, and both paths end in OnSubmitKey, which asks
 * Settings2.Shared.TryUnlock to accept the typed text. On success the overlay queues its own
 * removal and then calls the onUnlocked callback. On failure it stays up and shows an error line.
 * The recheck button calls onJoinAppeal directly and leaves the overlay in place.
 */
using System;
using Engine;
using Godot;

namespace ShootAndDestroy;

/// <summary>
/// Full-screen overlay shown to a suspended account. It covers the whole
/// screen so the game behind it cannot be used. The only ways on are
/// redeeming a key or asking for a recheck.
/// </summary>
public partial class SuspendedView : ColorRect
{
    /// <summary>Community invite that is shown and opened from the overlay.</summary>
    public const string DiscordInviteUrl = "https://discord.com/invite/example";

    /// <summary>
    /// Holds the typed key and is only read when a submit happens, so its text at that moment is
    /// what TryUnlock checks.
    /// </summary>
    private readonly LineEdit keyDeviceKeyInput;
    private readonly Action onUnlocked;
    /// <summary>
    /// Starts empty, so the row under the key field shows nothing until a failed attempt fills it.
    /// </summary>
    private readonly Label keyStatus = UiFactory.CreateLabel("", 13, true, UiFactory.FaintColor);

    public SuspendedView(Action onUnlocked, Action onJoinAppeal)
    {
        this.onUnlocked = onUnlocked;
        // An alpha of 0.94 hides the game behind almost fully while leaving it faintly visible.
        Color = new Color(0, 0, 0, 0.94f);
        SetAnchorsPreset(LayoutPreset.FullRect);
        // Stop: clicks never reach the gameplay behind the overlay.
        MouseFilter = MouseFilterEnum.Stop;

        var center = UiFactory.CreateCenteredContainer(this);
        var card   = UiFactory.CreateCardPanel(48);
        center.AddChild(card);

        var box = UiFactory.CreateVBox(14, BoxContainer.AlignmentMode.Begin);
        card.AddChild(box);

        box.AddChild(UiFactory.CreateCenterWrapper(UiFactory.CreateLabel(Translator.Translate("suspended.title"), 54, true, UiFactory.AccentColor)));
        box.AddChild(UiFactory.CreateCenterWrapper(UiFactory.CreateLabel(Translator.Translate("suspended.subtitle"), 30, true, new Color(1f, 0.35f, 0.3f))));

        var reason = UiFactory.CreateWrappedLabel(Translator.Translate("suspended.reason"), 16, 560f, null);
        reason.HorizontalAlignment = HorizontalAlignment.Center;
        box.AddChild(UiFactory.CreateCenterWrapper(reason));

        box.AddChild(UiFactory.CreateSpacer(12));

        // Opens the same constant that the read-only field below shows, so the button and the
        // copyable text always agree.
        var joinDiscord = UiFactory.CreateButton(Translator.Translate("suspended.joindiscord"), () => UiFactory.OpenUrl(DiscordInviteUrl), 17, true, 340, 46, false);
        joinDiscord.Icon = UiFactory.CreateLogoTexture();
        joinDiscord.AddThemeConstantOverride("icon_max_width", 22);
        box.AddChild(UiFactory.CreateCenterWrapper(joinDiscord));

        // Selectable + flat = looks like plain text, but the invite can be copied.
        var inviteField = new LineEdit
        {
            Text                = DiscordInviteUrl,
            Editable            = false,
            Flat                = true,
            Alignment           = HorizontalAlignment.Center,
            CustomMinimumSize   = new Vector2(360, 0),
        };
        inviteField.AddThemeColorOverride("font_color", new Color(0.55f, 0.62f, 1));
        inviteField.AddThemeFontSizeOverride("font_size", 13);
        box.AddChild(UiFactory.CreateCenterWrapper(inviteField));

        box.AddChild(UiFactory.CreateSpacer(8));
        box.AddChild(UiFactory.CreateCenterWrapper(new ColorRect
        {
            Color             = new Color(1, 1, 1, 0.15f),
            CustomMinimumSize = new Vector2(520, 1),
        }));
        box.AddChild(UiFactory.CreateSpacer(8));

        // The case id is formatted into the translated text once, when the overlay is built, so a
        // later change to Settings2.Shared.CaseId is not shown until a new overlay is made.
        var caseIdClient = new LineEdit
        {
            Text                = Translator.TranslateWithArguments("suspended.case", new object[] { Settings2.Shared.CaseId }),
            Editable            = false,
            Flat                = true,
            Alignment           = HorizontalAlignment.Center,
            CustomMinimumSize   = new Vector2(420, 0),
        };
        caseIdClient.AddThemeColorOverride("font_color", Colors.White);
        caseIdClient.AddThemeFontOverride("font", UiFonts.Bold);
        caseIdClient.AddThemeFontSizeOverride("font_size", 15);
        box.AddChild(UiFactory.CreateCenterWrapper(caseIdClient));

        box.AddChild(UiFactory.CreateCenterWrapper(UiFactory.CreateLabel(Translator.Translate("suspended.caseid"), 12, false, UiFactory.FaintColor)));

        var keyRow = UiFactory.CreateHBox(10);
        // MaxLength 200 caps what can be typed or pasted, so TryUnlock never gets longer text from
        // this field.
        keyDeviceKeyInput = new LineEdit
        {
            PlaceholderText   = Translator.Translate("suspended.deviceplaceholder"),
            CustomMinimumSize = new Vector2(360, 32),
            MaxLength         = 200,
        };
        keyDeviceKeyInput.AddThemeFontSizeOverride("font_size", 13);
        // Enter passes the text to the handler, which ignores it and reads the field again, so
        // Enter and the send button behave the same.
        keyDeviceKeyInput.TextSubmitted += OnKeySubmitted;
        keyRow.AddChild(keyDeviceKeyInput);
        keyRow.AddChild(UiFactory.CreateButton(Translator.Translate("suspended.send"), OnSubmitKey, 14, false, 100, 32, false));
        box.AddChild(UiFactory.CreateCenterWrapper(keyRow));
        box.AddChild(UiFactory.CreateCenterWrapper(keyStatus));

        box.AddChild(UiFactory.CreateSpacer(8));
        // The recheck button only hands control to the caller's action and does not free the
        // overlay, so the caller decides whether it goes away.
        box.AddChild(UiFactory.CreateCenterWrapper(UiFactory.CreateButton(Translator.Translate("suspended.recheck"), onJoinAppeal, 15, false, 200, 36, false)));
    }

    private void OnSubmitKey()
    {
        if (Settings2.Shared.TryUnlock(keyDeviceKeyInput.Text))
        {
            // QueueFree defers removal to the end of the frame, so the node still exists while
            // onUnlocked runs right after.
            QueueFree();
            onUnlocked();
            return;
        }
        // Every failure sets the same text and color again, so repeated wrong keys look unchanged,
        // and the field keeps the rejected key for editing.
        keyStatus.Text = Translator.Translate("suspended.error");
        keyStatus.AddThemeColorOverride("font_color", UiFactory.AccentColor);
    }

    private void OnKeySubmitted(string text)
    {
        OnSubmitKey();
    }
}
