/*
 * Builds a full-screen menu whose buttons never connect on their own: hosting, LAN lobby joins,
 * official-server joins and typed addresses are all handed to the callbacks given to the
 * constructor, each with the name field's current text. Two lists are rebuilt later: LAN lobbies
 * whenever the mDNS browser reports a change, and official servers once the server-list fetch
 * calls back. Both refreshes return early if this node has already been freed. The selected game
 * mode is shared state that is read when hosting or creating an official room. ReleaseResources,
 * which also runs on leaving the tree, detaches and stops the browser.
 */
using System.Collections.Generic;
using System.Linq;
using AppHost;
using Engine;
using Godot;

namespace ShootAndDestroy;

/// <summary>Multiplayer menu: choose a name, host a game or join a local, official or manually entered server.</summary>
public partial class MultiplayerView : ColorRect
{
    private readonly LineEdit playerNameEdit;
    private readonly LineEdit addressEdit;
    private readonly Label statusLabel;

    private readonly VBoxContainer lobbyList;
    private readonly VBoxContainer officialList;
    private readonly List<Button> modeButtons;

    private readonly MdnsBrowser lobbyBrowser;
    /// <summary>
    /// Modes are numbered 1 to 3 in the order of modeButtons, and mode 1 is preselected.
    /// </summary>
    private int selectedMode = 1;

    private readonly System.Action<MdnsBrowser.ServiceEndpoint, string> onJoinLobby;
    private readonly System.Action<string, string> onConnect;
    private readonly System.Action<string, string, string, int> onJoinOfficial;

    /// <summary>
    /// Becomes true once ShowServers has run, even when it was given null.
    /// </summary>
    public bool OfficialLoaded { get; private set; }

    /// <summary>
    /// Every input is 34 pixels tall, and width and length limit vary by field: the name allows 16
    /// characters, an address 255 and a room code 6.
    /// </summary>
    private static LineEdit CreateInput(string placeholder, float width, int maxLength)
    {
        var input = new LineEdit
        {
            PlaceholderText = placeholder,
            MaxLength = maxLength,
            CustomMinimumSize = new Vector2(width, 34)
        };
        input.AddThemeFontSizeOverride(StringTable.vv(), 15);
        return input;
    }

    public MultiplayerView(System.Action<int, string> host, System.Action<MdnsBrowser.ServiceEndpoint, string> joinLobby,
        System.Action<string, string> connect, System.Action back, System.Action<string, string, string, int> joinOfficial)
    {
        // These lists are created first because RefreshLobby and ShowServers later clear and
        // refill them in place.
        lobbyList = UiFactory.CreateVBox(6, BoxContainer.AlignmentMode.Begin);
        officialList = UiFactory.CreateVBox(6, BoxContainer.AlignmentMode.Begin);
        modeButtons = new List<Button>();
        lobbyBrowser = new MdnsBrowser();

        onJoinLobby = joinLobby;
        onConnect = connect;
        onJoinOfficial = joinOfficial;

        // The backdrop is black at 62% opacity, and MouseFilter Stop keeps clicks from reaching
        // the controls behind the menu.
        Color = new Color(0f, 0f, 0f, 0.62f);
        MouseFilter = MouseFilterEnum.Stop;
        SetAnchorsPreset(LayoutPreset.FullRect);

        var center = UiFactory.CreateCenteredContainer(this);

        var panel = UiFactory.CreateCardPanel(36);
        center.AddChild(panel);

        var content = UiFactory.CreateVBox(16, BoxContainer.AlignmentMode.Begin);
        panel.AddChild(content);

        content.AddChild(UiFactory.CreateLabel(Translator.Translate(StringTable.ce()), 30, true, null));
        content.AddChild(UiFactory.CreateLabel(Translator.Translate(StringTable.uY()), 13, false, UiFactory.FaintColor));

        playerNameEdit = CreateInput(Translator.Translate(StringTable.IF()), 220, 16);
        // Falls back to StringTable.aI() when no name is stored.
        playerNameEdit.Text = GameSettings.Instance.PlayerName ?? StringTable.aI();

        var nameRow = UiFactory.CreateHBox(12);
        var nameLabel = UiFactory.CreateLabel(Translator.Translate(StringTable.Ig()), 14, true, null);
        nameLabel.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        nameRow.AddChild(nameLabel);
        nameRow.AddChild(playerNameEdit);

        // Once a name has been chosen, the field becomes read-only and unfocusable, and a hint
        // label is appended to the row.
        if (GameSettings.Instance.NameChosen)
        {
            playerNameEdit.Editable = false;
            playerNameEdit.FocusMode = FocusModeEnum.None;
            var lockedHint = UiFactory.CreateLabel(Translator.Translate(StringTable.vR()), 12, false, UiFactory.FaintColor);
            lockedHint.SizeFlagsVertical = SizeFlags.ShrinkCenter;
            nameRow.AddChild(lockedHint);
        }

        content.AddChild(nameRow);
        content.AddChild(UiFactory.CreateSpacer(10f));

        var hostColumn = UiFactory.CreateVBox(10, BoxContainer.AlignmentMode.Begin);
        hostColumn.AddChild(UiFactory.CreateLabel(Translator.Translate(StringTable.In()), 18, true, null));

        var modeRow = UiFactory.CreateHBox(4);
        string[] names = [StringTable.Br(), StringTable.BS(), StringTable.Bs()];
        for (int i = 0; i < 3; i++)
        {
            // A fresh local is made on each pass so that each lambda captures its own value (1, 2,
            // 3) instead of the shared loop variable i.
            var mode = i + 1;
            var modeButton = UiFactory.CreateButton(Translator.Translate(names[i]), () => SelectMode(mode), 13, false, 98f, 32f, true);
            modeButtons.Add(modeButton);
            modeRow.AddChild(modeButton);
        }

        // Called only after all three buttons exist, so that button 1 is drawn pressed.
        SelectMode(1);
        hostColumn.AddChild(modeRow);
        // The lambda reads selectedMode and the name text at click time, not when the menu is
        // built.
        hostColumn.AddChild(UiFactory.CreateButton(Translator.Translate(StringTable.uV()),
            () => host(selectedMode, playerNameEdit.Text), 15, true, 300f, 38f, false));
        var addresses = NetworkHelpers.GetLocalAddressStrings();
        // With no addresses a single translated message is shown. Otherwise any address starting
        // with StringTable.aiC() gets StringTable.aic() appended and is translated, other
        // addresses appear unchanged, and all are joined with StringTable.Dr().
        var addressText = addresses.Count == 0
            ? Translator.Translate(StringTable.Ij())
            : string.Join(StringTable.Dr(), addresses.Select(address => address.StartsWith(StringTable.aiC()) ? Translator.Translate(address + StringTable.aic()) : address));
        hostColumn.AddChild(UiFactory.CreateWrappedLabel(Translator.Translate(StringTable.aAJ() + addressText), 12, 300f, UiFactory.FaintColor));

        var joinColumn = UiFactory.CreateVBox(10, BoxContainer.AlignmentMode.Begin);
        joinColumn.AddChild(UiFactory.CreateLabel(Translator.Translate(StringTable.@if()), 18, true, null));
        joinColumn.AddChild(UiFactory.CreateLabel(Translator.Translate(StringTable.IY()), 13, true, UiFactory.FaintColor));
        // This placeholder stays until ShowServers clears the list.
        officialList.AddChild(UiFactory.CreateLabel(Translator.Translate(StringTable.Iz()), 12, false, UiFactory.FaintColor));
        joinColumn.AddChild(officialList);
        joinColumn.AddChild(UiFactory.CreateLabel(Translator.Translate(StringTable.iH()), 13, true, UiFactory.FaintColor));
        joinColumn.AddChild(lobbyList);
        joinColumn.AddChild(UiFactory.CreateLabel(Translator.Translate(StringTable.ii()), 13, true, UiFactory.FaintColor));

        addressEdit = CreateInput(Translator.Translate(StringTable.It()), 360, 255);
        // Pressing Enter in the address field does the same as the connect button.
        addressEdit.TextSubmitted += _ => ConnectManual();

        var addressRow = UiFactory.CreateHBox(10);
        addressRow.AddChild(addressEdit);
        addressRow.AddChild(UiFactory.CreateButton(Translator.Translate(StringTable.Iq()), ConnectManual, 14, false, 160f, 32f, false));
        joinColumn.AddChild(addressRow);
        joinColumn.AddChild(UiFactory.CreateWrappedLabel(Translator.Translate(StringTable.aAj() + 47777 + StringTable.aAK()), 11, 520f, UiFactory.FaintColor));

        var columns = UiFactory.CreateHBox(40);
        columns.AddChild(hostColumn);
        columns.AddChild(joinColumn);
        content.AddChild(columns);

        statusLabel = UiFactory.CreateLabel(StringTable.aI(), 13, true, UiFactory.AccentColor);
        content.AddChild(statusLabel);
        content.AddChild(UiFactory.CreateButton(Translator.Translate(StringTable.hW()), back, 15, false, 200f, 36f, false));

        // Fills the lobby list with its empty-state label at once, and Changed is set before Start
        // so that every update reported after starting rebuilds the list.
        RefreshLobby();

        lobbyBrowser.Changed = RefreshLobby;
        lobbyBrowser.Start();
        // ShowServers may run much later as the fetch callback, which is why it checks that the
        // node is still valid.
        ServerList.FetchServers(ShowServers);
    }

    /// <summary>
    /// SetPressedNoSignal changes each toggle's look without emitting the button's signals, so
    /// updating the group does not invoke the buttons' handlers again.
    /// </summary>
    private void SelectMode(int mode)
    {
        selectedMode = mode;
        for (int i = 0; i < modeButtons.Count; i++)
        {
            modeButtons[i].SetPressedNoSignal(i + 1 == mode);
        }
    }

    private void ConnectManual()
    {
        // Only the address is trimmed; the name is passed as typed.
        onConnect(addressEdit.Text.Trim(), playerNameEdit.Text);
    }

    private void ClearChildren(Godot.Container container)
    {
        // RemoveChild detaches each child at once, so refilled entries are never mixed with old
        // ones, while QueueFree defers freeing to the end of the frame.
        foreach (var child in container.GetChildren()){
            container.RemoveChild(child);
            child.QueueFree();}
    }

    public void ShowServers(List<ServerList.ServerEntry>? servers)
    {
        // The fetch callback may arrive after the menu was freed.
        if (!GodotObject.IsInstanceValid(this))
        {
            return;
        }

        OfficialLoaded = true;
        ClearChildren(officialList);
        // A null list and an empty list show different messages.
        if (servers == null)
        {
            officialList.AddChild(UiFactory.CreateLabel(Translator.Translate(StringTable.iB()), 12, false, UiFactory.FaintColor));
            return;
        }

        if (servers.Count == 0)
        {
            officialList.AddChild(UiFactory.CreateLabel(Translator.Translate(StringTable.ic()), 12, false, UiFactory.FaintColor));
            return;
        }

        foreach (var server in servers)
        {
            // Copied into a local so that each server's closures keep that server's address.
            var address = server.Address;
            officialList.AddChild(UiFactory.CreateButton(Translator.Translate(StringTable.aAk() + server.Name + StringTable.aAL()),
                () => onJoinOfficial(address, playerNameEdit.Text, null, 0), 14, true, 460f, 34f, false));
            var row = UiFactory.CreateHBox(8);
            row.AddChild(UiFactory.CreateButton(Translator.Translate(StringTable.va()),
                () => onJoinOfficial(address, playerNameEdit.Text, StringTable.zI(), selectedMode), 13, false, 190f,
                32f, false));
            var codeEdit = CreateInput(Translator.Translate(StringTable.vm()), 120f, 6);
            codeEdit.TextSubmitted += _ =>
            {
                // The code is trimmed and upper-cased before it is checked, so " ab12cd" becomes
                // "AB12CD". An invalid code only updates the status line and joins nothing.
                string code = codeEdit.Text.Trim().ToUpperInvariant();
                if (!Session.IsValidRoomCode(code))
                {
                    SetStatus(Translator.Translate(StringTable.vO()));
                    return;
                }

                onJoinOfficial(address, playerNameEdit.Text, code, 0);
            };
            row.AddChild(codeEdit);
            // The button repeats the Enter handler of the code field.
            row.AddChild(UiFactory.CreateButton(Translator.Translate(StringTable.VU()), () =>
            {
                string code = codeEdit.Text.Trim().ToUpperInvariant();
                if (!Session.IsValidRoomCode(code))
                {
                    SetStatus(Translator.Translate(StringTable.vO()));
                    return;
                }

                onJoinOfficial(address, playerNameEdit.Text, code, 0);
            }, 13, false, 130f, 32f, false));
            officialList.AddChild(row);
        }

        // One footer note is added after all the servers.
        officialList.AddChild(UiFactory.CreateWrappedLabel(Translator.Translate(StringTable.vC()), 11, 460f, UiFactory.FaintColor));
    }

    private void RefreshLobby()
    {
        if (!GodotObject.IsInstanceValid(this))
        {
            return;
        }

        ClearChildren(lobbyList);
        if (lobbyBrowser.Services.Count == 0)
        {
            lobbyList.AddChild(UiFactory.CreateLabel(Translator.Translate(StringTable.IB()), 12, false, UiFactory.FaintColor));
            return;
        }

        // At most six lobbies are listed; any beyond that are not shown.
        foreach (var service in lobbyBrowser.Services.Take(6))
        {
            var endpoint = service;
            // The local function reads the name text at click time, and endpoint is a per-pass
            // copy for the same reason as address above.
            void JoinLobby()
            {
                onJoinLobby(endpoint, playerNameEdit.Text);
            }

            lobbyList.AddChild(UiFactory.CreateButton(Translator.Translate(StringTable.aAk() + endpoint.Name), JoinLobby, 14, false, 460f, 34f, false));
        }
    }

    public void SetStatus(string text)
    {
        statusLabel.Text = text;
    }

    public void ReleaseResources()
    {
        // Changed is cleared before Stop so that a late notification cannot rebuild the list.
        // Focus is released only for fields that are still in the tree.
        lobbyBrowser.Changed = null;
        lobbyBrowser.Stop();
        if (playerNameEdit.IsInsideTree())
        {
            playerNameEdit.ReleaseFocus();
        }

        if (addressEdit.IsInsideTree())
        {
            addressEdit.ReleaseFocus();
        }
    }

    /// <summary>
    /// Leaving the tree always stops browsing, even if ReleaseResources was never called directly.
    /// </summary>
    public override void _ExitTree()
    {
        ReleaseResources();
    }
}
