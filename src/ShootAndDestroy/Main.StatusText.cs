/*
 * Builds the controller's display strings (status, log, room and round summaries, profile path and
 * result text) from room state, update application and manifest checks, with separators from
 * AppHost.StringTable.
 */
using App.Avatars;
using Engine;

namespace ShootAndDestroy;

public partial class Main
{
	/// <summary>
	/// Replaces the whole log, while AppendLog adds to it.
	/// </summary>
	private void LogEvent(RoomState state) => EventLog = state.Kind + AppHost.StringTable.Dn() + state.Message;
	private void AppendLog(string line) => EventLog += AppHost.StringTable.aAg() + line;
	/// <summary>
	/// A null players list interpolates as empty text, not zero.
	/// </summary>
	private void SetRoomInfo(RoomState state) => RoomInfo = $"{AppHost.StringTable.aAH()}{state.Id}{AppHost.StringTable.Ye()}{state.Map}{AppHost.StringTable.yt()}{state.players?.Count}";
	private void SetRoundInfo(RoomState state) => RoundInfo = $"{AppHost.StringTable.aAH()}{state.Id}{AppHost.StringTable.Ye()}{state.Map}{AppHost.StringTable.yt()}{state.players?.Count}";
	private void AppendRoundInfo(RoomState state)
	{
		// Other kinds leave RoundInfo unchanged.
		if (state.Kind == AppHost.StringTable.cj())
			RoundInfo += AppHost.StringTable.aAh() + state.Id.ToString();
	}
	private bool IsCurrentMatchTarget(ProfileDetail profile) => profile.Id == CurrentMatch.LocalId;
	private void SetStatus(string status) => StatusText = status;
	private void SetProfilePath(string path) => ProfilePath = path;
	private void SetResult(string source, string target) => ResultText = UpdateManager.ApplyUpdateFiles(source, target, 0, false);
	/// <summary>
	/// Only the first item of the verification tuple is shown.
	/// </summary>
	private void BuildResult(string path) => ResultText = $"{AppHost.StringTable.aAI()}{System.IO.Path.GetFileName(path)}{AppHost.StringTable.aAi()}{IntegrityVerifier.VerifyManifest(path).Item1}";
}
