/*
 * Runs the menu side of the main controller. Each Close or Show method frees the view it owns with
 * FreeNode and usually makes the title view visible again, so the title screen is where the menus
 * lead back to. Joining builds a Session from a parsed code or a discovered endpoint, with the
 * name passed through ResolveName, and hands it to BeginSession. A code that fails to parse only
 * updates the multiplayer status. Blood and guide choices are written to GameSettings.Instance and
 * saved at once.
 */
using System;
using System.Collections.Generic;
using System.Text;
using App.Avatars;
using Engine;
using Godot;

namespace ShootAndDestroy
{
    public partial class Main : Node3D
    {
        string languageCode = AppHost.StringTable.aI();
        readonly object stateLock = new();
        AppState previousState = AppState.Title;
        (bool, string) connectionResult = (true, AppHost.StringTable.aI());
        AppState previousState2 = AppState.Paused;
        /// <summary>
        /// Only AddNotice adds to this list.
        /// </summary>
        readonly List<RoomState> killFeed = new();

        /// <summary>
        /// The blood choice is saved before the warning view is freed. When no name has been chosen
        /// yet, the name setup view gets selection.OnNameChosen and the method returns without
        /// calling ShowTitle2. Otherwise the title is shown right away.
        /// </summary>
        void SaveBloodAndContinue(bool blood)
        {
            var selection = new NameSelection();
            selection.Owner = this;
            selection.Settings = GameSettings.Instance;
            selection.Settings.Blood = blood;
            selection.Settings.Save();
            FreeNode(ref warningView);
            if (!selection.Settings.NameChosen)
            {
                nameSetup = new NameSetupView(selection.OnNameChosen) { Theme = theme };
                hud2.AddChild(nameSetup);
                return;
            }
            ShowTitle2();
        }

        bool IsInMenu()
        {
            // Every state other than Playing and Replay counts as a menu, so Title and Paused both
            // return true.
            return appState != AppState.Playing && appState != AppState.Replay;
        }

        void DismissSuspended()
        {
            suspendedView = null;
            ShowTitle2();
        }

        void ShowLoadingScreen()
        {
            titleView.Visible = false;
            // The title is hidden first, and ShowTitle is passed to ShowControls as its follow-up
            // action.
            ShowControls(Translator.Translate(AppHost.StringTable.fM()), ShowTitle);
        }

        void ShowTitle()
        {
            // The null check lets this run even when the title view does not exist.
            if (titleView != null)
                titleView.Visible = true;
            appState = AppState.Title;
        }

        void CloseStore()
        {
            FreeNode(ref storeView);
            ShowTitle2();
        }

        void RestartGame()
        {
            currentGame?.ApplySkins();
        }

        void CloseCaseOpen()
        {
            FreeNode(ref caseOpenView);
            // After the case view is freed, the store, if it is still open, gets its bulk actions
            // unlocked.
            storeView?.UnlockBulk();
        }

        void CloseLocker()
        {
            FreeNode(ref lockerView);
            if (titleView != null)
                titleView.Visible = true;
            appState = AppState.Title;
            // Leaving the locker also asks any running game to spawn its view model again.
            currentGame?.SpawnViewModel();
        }

        void CloseSkins()
        {
            FreeNode(ref skinsView);
            if (titleView != null)
                titleView.Visible = true;
        }

        void ExitToMenu()
        {
            currentGame?.ApplySkins();
        }

        void CloseRootControl()
        {
            FreeNode(ref dialogOverlay);
            if (titleView != null)
                titleView.Visible = true;
        }

        void ConnectToServer(MdnsBrowser.ServiceEndpoint endpoint, string playerName)
        {
            // Discovered servers are joined by host and port directly, with no parsing step.
            BeginSession(Session.JoinAddress(endpoint.Host, endpoint.Port, ResolveName(playerName)));
        }

        void JoinLobby(string code, string playerName)
        {
            // A code that does not parse to a ServerAddress starts no session.
            if (NetworkHelpers.ParseAddress(code) is not ServerAddress address)
            {
                multiplayerView?.SetStatus(Translator.Translate(AppHost.StringTable.IV()));
                return;
            }
            GD.Print(AppHost.StringTable.aAB(), NetworkHelpers.FormatAddress(address));
            BeginSession(Session.Join(address, ResolveName(playerName), null, 0));
        }

        void JoinLobbyWithOptions(string code, string playerName, string options, int optionValue)
        {
            if (NetworkHelpers.ParseAddress(code) is not ServerAddress address)
            {
                multiplayerView?.SetStatus(Translator.Translate(AppHost.StringTable.vF()));
                return;
            }
            // The log label is one of three string-table texts: one for null options, one when
            // options equals the zI text, and one for any other value.
            GD.Print(AppHost.StringTable.aAb(),
                options == null ? AppHost.StringTable.cB()
                : options == AppHost.StringTable.zI() ? AppHost.StringTable.aAc()
                : AppHost.StringTable.aAC());
            // Unlike JoinLobby, this passes options and optionValue on instead of null and 0.
            BeginSession(Session.Join(address, ResolveName(playerName), options, optionValue));
        }

        void ShowMapSelect()
        {
            FreeNode(ref mapSelect);
            titleView.Visible = true;
        }

        void StartGuidedGame()
        {
            // The guide flag is saved before the state turns to Playing and the mouse is captured.
            GameSettings.Instance.GuideShown = true;
            GameSettings.Instance.Save();
            appState = AppState.Playing;
            SetMouseCaptured(true);
        }

        internal static byte[] DecodeHex(string hex)
        {
            // Odd-length or non-hex input throws FormatException.
            return Convert.FromHexString(hex);
        }

        bool CanInteractWithChest(Humanoid humanoid)
        {
            // The checks short-circuit, so the line-of-sight test from the camera to the chest
            // only runs for a living humanoid that is not configStore.
            return humanoid.IsAlive
                   && humanoid != configStore
                   && currentGame.Level.IsClearLineOfSight(currentGame.CameraPos, humanoid.ChestWorld);
        }

        internal static string BuildUpdateUrl(
            string channel = "shoot-and-destroy-windows",
            string url = "https://updates.example/updates/shoot-and-destroy-windows/12.zip",
            string hash = null,
            string version = "1.0.0",
            string signature = null)
        {
            // String-table separators are joined around channel, version, url, hash, a fixed run
            // of 64 'b' characters and signature. A null hash becomes 64 'a' characters. A null
            // signature becomes the Base64 of 64 bytes, which is 88 characters.
            return AppHost.StringTable.aAD() + channel
                   + AppHost.StringTable.aAd() + version
                   + AppHost.StringTable.aAE() + url
                   + AppHost.StringTable.aAe() + (hash ?? new string('a', 64))
                   + AppHost.StringTable.aAF() + new string('b', 64)
                   + AppHost.StringTable.aAf() + (signature ?? Convert.ToBase64String(new byte[64]))
                   + AppHost.StringTable.aAG();
        }

        static LicenseRecord ComputeSignature(string text, ref Endpoint endpoint)
        {
            // The UTF-8 bytes of text are parsed together with endpoint.Url into a LicenseRecord.
            return LicenseRecord.Parse(Encoding.UTF8.GetBytes(text), endpoint.Url);
        }

        void AddNotice(RoomState state)
        {
            killFeed.Add(state);
        }
    }
}
