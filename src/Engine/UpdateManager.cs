/*
 * Checks a remote update description, then downloads, verifies and stages the new package, and
 * either hands it to the staged copy of the game to apply or installs it as a separate folder in
 * the user profile. Initialize starts a forced CheckForUpdate in the background. RunCheck fetches
 * and verifies the record and picks a writable location. InstallUpdate downloads, extracts and
 * hash-checks the package before calling ApplyAction or OnInstalled. The static busy, blocking,
 * view and host fields are shared between background tasks and the main thread, and every view
 * change is posted through RunOnMainThread. ApplyUpdateFiles copies files over the install with
 * backups, rolls back on failure and restarts the game.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using App.Avatars;
using Godot;
using ShootAndDestroy;

namespace Engine
{
    public static class UpdateManager
    {
        public const string ProductSlug = "shoot-and-destroy-windows";
        public const string UpdateFolderName = ".sd-update";

        /// <summary>
        /// Set true for the whole of InstallUpdate, so CheckForUpdate refuses to start a second
        /// check while one is installing; only the failure path and ResetState clear it.
        /// </summary>
        private static bool busy;
        /// <summary>
        /// True from Initialize until CloseView runs, or until ShowFailure finds no view to show
        /// buttons on.
        /// </summary>
        private static bool blocking;
        /// <summary>
        /// The one update overlay; replaced or set to null when freed, and always checked with
        /// IsInstanceValid before use because it may be freed by the scene tree.
        /// </summary>
        private static UpdateView view;
        private static Node host;
        private static System.Threading.Tasks.Task cleanupTask = System.Threading.Tasks.Task.CompletedTask;

        public static Uri UpdateUri = new Uri(AppHost.StringTable.Yk());
        public static string ExecutableDirectory = IntegrityVerifier.ExeDir;

        public static bool Busy { get { return busy; } private set { busy = value; } }
        public static bool Blocking { get { return blocking; } private set { blocking = value; } }

        /// <summary>
        /// A record is rejected unless its Quantity is strictly greater than this, so Quantity 18
        /// is refused and 19 goes on to install.
        /// </summary>
        public static int MinimumAllowedVersion = 18;
        /// <summary>
        /// Consulted on the main thread only for unforced checks; if it throws,
        /// EvaluateOnMainThread treats the answer as true.
        /// </summary>
        public static Func<bool> ShouldProceed = () => true;
        /// <summary>
        /// Receives the staged folder and the executable directory when the update is applied in
        /// place; the default launches the staged copy and quits.
        /// </summary>
        public static Action<string, string> ApplyAction = LaunchAndQuit;
        /// <summary>
        /// Receives the final folder when the update was installed into the user profile because
        /// the executable directory was not writable.
        /// </summary>
        public static Action<string> OnInstalled = LaunchInstalled;
        public static string UserProfileDirectory = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile), AppHost.StringTable.act());

        /// <summary>
        /// True only when both the feature flag and the OS name from the string table match.
        /// </summary>
        public static bool Enabled { get { return OS.HasFeature(AppHost.StringTable.EO()) && OS.GetName() == AppHost.StringTable.BT(); } }

        /// <summary>
        /// Redirects are off, so a 3xx answer counts as a non-OK status and the check fails.
        /// Automatic decompression is off, so Content-Length and the byte count match the raw
        /// package size that DownloadPackage compares with IssuedAt.
        /// </summary>
        private static System.Net.Http.HttpClient CreateHttpClient(int timeoutSeconds)
        {
            System.Net.Http.HttpClient client = new System.Net.Http.HttpClient(new System.Net.Http.SocketsHttpHandler
            {
                AllowAutoRedirect = false,
                UseCookies = false,
                ConnectTimeout = System.TimeSpan.FromSeconds(8),
                AutomaticDecompression = System.Net.DecompressionMethods.None,
            });
            // The overall timeout is set per caller: 10 seconds for the small record, 900 for the
            // package. The connection itself must succeed within 8 seconds in either case.
            client.Timeout = System.TimeSpan.FromSeconds(timeoutSeconds);
            client.DefaultRequestHeaders.CacheControl = new System.Net.Http.Headers.CacheControlHeaderValue { NoCache = true };
            return client;
        }

        // ---------- lifecycle ----------

        public static void Initialize(Node node)
        {
            // The host may be null or already freed; the check still runs in that case, just
            // without a view.
            host = node;
            // Old staged folders are removed before a new check can create new ones; the removal
            // is delayed, so it does not block startup.
            CleanOldUpdates();
            // Blocking is raised before the view exists, so callers see the update gate even when
            // no view can be attached.
            Blocking = true;
            if (host != null && GodotObject.IsInstanceValid(host))
            {
                view = new UpdateView(Translator.Translate(AppHost.StringTable.vJ()));
                view.SetProgress(AppHost.StringTable.aI(), 0);
                view.SetProgressVisible(false);
                host.AddChild(view);
            }
            // Runs off the main thread with force set to true, so ShouldProceed is skipped at
            // startup; the result is only logged.
            System.Threading.Tasks.Task.Run(async () =>
            {
                string result = await CheckForUpdate(true).ConfigureAwait(false);
                GD.Print(AppHost.StringTable.vx(), result);
            });
        }

        // ---------- main thread helpers ----------
        private static void RunOnMainThread(Action action) => NetworkHelpers.PostToMainThread(action);

        /// <summary>
        /// Reuses the existing view when it is still alive, otherwise attaches a new one to the
        /// host; either way the progress bar is shown and old buttons are cleared.
        /// </summary>
        private static void ShowMessage(string version) { RunOnMainThread(() =>
        {
            Blocking = true;
            string text = Translator.TranslateWithArguments(AppHost.StringTable.kt(), new object[] { version });
            if (view != null && GodotObject.IsInstanceValid(view)) { view.SetTitle(text); view.SetProgressVisible(true); view.ClearButtons(); }
            else if (host != null && GodotObject.IsInstanceValid(host)) { view = new UpdateView(text); host.AddChild(view); }
        }); }
        /// <summary>
        /// Without a live view, nothing can offer a retry, so the gate is simply lifted. Otherwise
        /// the view offers retry (a new forced check in the background) or quitting the scene tree.
        /// </summary>
        private static void ShowFailure() => RunOnMainThread(() =>
        {
            if (view == null || !GodotObject.IsInstanceValid(view)) { Blocking = false; return; }
            view.SetProgress(Translator.Translate(AppHost.StringTable.vh()), 0);
            view.SetProgressVisible(false);
            view.ShowButtons(
                () => System.Threading.Tasks.Task.Run(async () =>
                {
                    object label = AppHost.StringTable.vx();
                    string result = await CheckForUpdate(true).ConfigureAwait(false);
                    GD.Print(label, result);
                }),
                () => (Godot.Engine.GetMainLoop() as SceneTree)?.Quit());
        });
        private static void ReportProgress(string text, double percent) => RunOnMainThread(() => { if (view != null && GodotObject.IsInstanceValid(view)) view.SetProgress(text, percent); });
        /// <summary>
        /// Clears the reference and Blocking even when the view was already freed, so a later
        /// ShowMessage creates a fresh view.
        /// </summary>
        private static void CloseView() => RunOnMainThread(() => { if (view != null && GodotObject.IsInstanceValid(view)) view.QueueFree(); view = null; Blocking = false; });

        /// Returns a human-readable status message for logs.
        public static async System.Threading.Tasks.Task<string> CheckForUpdate(bool force = false)
        {
            // Returns at once while an install is running; this is the only guard against
            // overlapping checks.
            if (Busy) return AppHost.StringTable.ajM();
            string result = await RunCheck(force).ConfigureAwait(false);
            // The view is closed only when no install is still marked busy and the result does not
            // begin with the ajm() prefix. After an in-place or profile install, Busy stays true,
            // so the view remains while the game quits.
            if (!Busy && !result.StartsWith(AppHost.StringTable.ajm())) CloseView();
            return result;
        }

        /// <summary>
        /// Steps run in a fixed order: fetch, parse, signature check, version floor, optional
        /// consent, writable-location choice, then install. Every early exit returns a status
        /// string instead of throwing.
        /// </summary>
        private static async System.Threading.Tasks.Task<string> RunCheck(bool force)
        {
            LicenseRecord record = null;
            try
            {
                using (System.Net.Http.HttpClient client = CreateHttpClient(10))
                using (System.Net.Http.HttpResponseMessage response = await client.GetAsync(UpdateUri, System.Net.Http.HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false))
                {
                    // Any status other than 200, including redirects and 304, is reported as the
                    // same failure as a network error.
                    if (response.StatusCode != System.Net.HttpStatusCode.OK)
                        return AppHost.StringTable.ajN();
                    // The description is capped at 64 KiB so an oversized answer cannot grow
                    // memory without bound.
                    byte[] body = await ReadLimited(response, 65536).ConfigureAwait(false);
                    record = LicenseRecord.Parse(body, UpdateUri);
                }
            }
            catch (Exception)
            {
                // Network, timeout and parsing exceptions all collapse into the same status as a
                // non-OK response.
                return AppHost.StringTable.ajN();
            }
            if (record == null)
                return AppHost.StringTable.ajN();
            if (!record.Verify())
                return AppHost.StringTable.ajn();
            // The version floor is checked only after Verify, so it is applied to signed data.
            if (record.Quantity <= MinimumAllowedVersion)
                return AppHost.StringTable.ajO() + MinimumAllowedVersion + AppHost.StringTable.WK();
            if (!force && !await EvaluateOnMainThread(ShouldProceed).ConfigureAwait(false))
                return AppHost.StringTable.ajo();

            // The executable directory is preferred. The profile directory is probed only when the
            // executable directory is not writable. Both probes leave an acL() folder behind.
            bool exeWritable = IsDirectoryWritable(ExecutableDirectory);
            string profileDirectory = UserProfileDirectory;
            if (!exeWritable && !IsDirectoryWritable(profileDirectory))
                return AppHost.StringTable.ajP();
            string result = await InstallUpdate(record, exeWritable).ConfigureAwait(false);
            return result;
        }

        /// <summary>
        /// Bridges a main-thread predicate to an awaitable Task. The predicate runs inside
        /// RunOnMainThread, and the task completes from there.
        /// </summary>
        private static System.Threading.Tasks.Task<bool> EvaluateOnMainThread(Func<bool> predicate)
        {
            System.Threading.Tasks.TaskCompletionSource<bool> completion = new System.Threading.Tasks.TaskCompletionSource<bool>();
            RunOnMainThread(() =>
            {
                // A throwing predicate counts as consent, so a faulty hook does not block updates.
                try { completion.SetResult(predicate()); }
                catch (Exception) { completion.SetResult(true); }
            });
            return completion.Task;
        }

        private static async System.Threading.Tasks.Task<string> InstallUpdate(LicenseRecord record, bool useExeDirectory)
        {
            // Busy is raised before anything is shown. Only the catch block lowers it, so after
            // success the updater stays busy until the process quits.
            Busy = true;
            ShowMessage(record.LicenseKey);

            // Staging happens under the acL() folder, the same folder name that
            // IsDirectoryWritable probes, ApplyUpdateFiles requires the source to sit in, and
            // CleanOldUpdates empties.
            string updateRoot = System.IO.Path.Combine(useExeDirectory ? ExecutableDirectory : UserProfileDirectory, AppHost.StringTable.acL());
            // Both the archive and the extracted folder are named after Quantity, so two different
            // packages stage side by side.
            string archive = System.IO.Path.Combine(updateRoot, record.Quantity + AppHost.StringTable.ajq());
            string folder = System.IO.Path.Combine(updateRoot, AppHost.StringTable.ajR() + record.Quantity);
            try
            {
                try { await cleanupTask.ConfigureAwait(false); } catch (Exception) { }
                await DownloadPackage(record, archive).ConfigureAwait(false);
                ReportProgress(Translator.Translate(AppHost.StringTable.kw()), 1);
                // A leftover folder from an earlier attempt must go first, because ExtractArchive
                // does not overwrite and would fail on existing files.
                if (Directory.Exists(folder)) Directory.Delete(folder, true);
                ExtractArchive(archive, folder);
                (bool ok, string error) = IntegrityVerifier.VerifyManifest(folder);
                if (!ok)
                    throw new InvalidDataException(AppHost.StringTable.ajr() + error);
                // Ties the extracted content back to the signed record: the SHA-256 of the EI()
                // file must equal record.Challenge, in the same lowercase hex form that HashFile
                // produces.
                if (HashFile(System.IO.Path.Combine(folder, AppHost.StringTable.EI())) != record.Challenge)
                    throw new InvalidDataException(AppHost.StringTable.ajS());
                // The archive is removed only after both checks succeed; on failure the catch
                // block removes it instead.
                File.Delete(archive);

                if (!useExeDirectory)
                {
                    // Picks a fresh folder name. If the base name exists, it tries base plus Ea()
                    // plus 2, then 3, and so on, skipping names taken by files as well as folders.
                    string target = System.IO.Path.Combine(UserProfileDirectory, AppHost.StringTable.ajs() + record.LicenseKey);
                    int suffix = 2;
                    while (Directory.Exists(target) || File.Exists(target))
                        target = System.IO.Path.Combine(UserProfileDirectory, AppHost.StringTable.ajs() + record.LicenseKey + AppHost.StringTable.Ea() + suffix++);
                    Directory.Move(folder, target);
                    ReportProgress(Translator.Translate(AppHost.StringTable.Vv()), 1);
                    GD.Print(AppHost.StringTable.ajT(), record.LicenseKey, AppHost.StringTable.ajt(), record.Quantity, AppHost.StringTable.ajU());
                    // OnInstalled runs on this background thread, not on the main thread.
                    OnInstalled(target);
                    return AppHost.StringTable.aju() + record.Quantity + AppHost.StringTable.ajV();
                }

                ReportProgress(Translator.Translate(AppHost.StringTable.kY()), 1);
                GD.Print(AppHost.StringTable.ajv(), record.LicenseKey, AppHost.StringTable.ajt(), record.Quantity, AppHost.StringTable.WK());
                // ApplyAction runs on this background thread; the default also posts the quit to
                // the main thread.
                ApplyAction(folder, ExecutableDirectory);
                return AppHost.StringTable.aju() + record.Quantity;
            }
            catch (Exception exception)
            {
                // Any failure in download, extraction, verification or the move lands here.
                // Cleanup is best effort, and a failed delete never replaces the original error.
                GD.Print(AppHost.StringTable.ajW(), exception.GetType().Name, AppHost.StringTable.YE(), exception.Message);
                try { if (File.Exists(archive)) File.Delete(archive); } catch (Exception) { }
                try { if (Directory.Exists(folder)) Directory.Delete(folder, true); } catch (Exception) { }
                // Busy must be lowered before ShowFailure, otherwise the retry button's
                // CheckForUpdate would return the busy status at once.
                Busy = false;
                ShowFailure();
                return AppHost.StringTable.ajw() + exception.Message;
            }
        }

        // ---------- low-level helpers ----------
        private static async System.Threading.Tasks.Task<byte[]> ReadLimited(System.Net.Http.HttpResponseMessage response, int maxLength)
        {
            // Reads in 16 KiB chunks and returns null as soon as the buffered total reaches
            // maxLength. With a limit of 65536, a body of exactly 65536 bytes already yields null.
            await using (System.IO.Stream stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
            {
                System.IO.MemoryStream buffer = new System.IO.MemoryStream();
                byte[] chunk = new byte[16384];
                int read;
                while ((read = await stream.ReadAsync(chunk).ConfigureAwait(false)) > 0)
                {
                    buffer.Write(chunk, 0, read);
                    if (buffer.Length >= maxLength)
                        return null;
                }
                return buffer.ToArray();
            }
        }

        // ---------- write-probe: does our sandbox actually let us write to exe_dir? ----------
        public static bool IsDirectoryWritable(string directory)
        {
            try
            {
                // Probes by actually writing, because attribute or permission checks do not show
                // every case where writing is refused.
                string probeDirectory = System.IO.Path.Combine(directory, AppHost.StringTable.acL());
                Directory.CreateDirectory(probeDirectory);
                // The process id is part of the probe name, so concurrent instances do not delete
                // each other's probe file.
                string probeFile = System.IO.Path.Combine(probeDirectory, AppHost.StringTable.acl() + System.Environment.ProcessId);
                File.WriteAllText(probeFile, AppHost.StringTable.aCk());
                File.Delete(probeFile);
                // Only the probe file is removed; the acL() folder stays.
                return true;
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Streams the package to disk while hashing it, and enforces record.IssuedAt as the exact
        /// size and record.Nonce as the lowercase hex SHA-256.
        /// </summary>
        private static async System.Threading.Tasks.Task DownloadPackage(LicenseRecord record, string destinationFile)
        {
            using (System.Net.Http.HttpClient client = CreateHttpClient(900))
            using (System.Net.Http.HttpResponseMessage response = await client.GetAsync(record.Endpoint, System.Net.Http.HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false))
            {
                if (response.StatusCode != System.Net.HttpStatusCode.OK)
                    throw new InvalidDataException(AppHost.StringTable.ajp() + (int)response.StatusCode);
                long? contentLength = response.Content.Headers.ContentLength;
                // A Content-Length that disagrees with IssuedAt fails before any body is read. A
                // missing header is allowed, and the byte count below enforces the size instead.
                if (contentLength is long length && length != record.IssuedAt)
                    throw new InvalidDataException(AppHost.StringTable.Bj());
                await using (System.IO.Stream input = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                {
                    await using (System.IO.FileStream output = new System.IO.FileStream(destinationFile, System.IO.FileMode.Create, System.IO.FileAccess.Write, System.IO.FileShare.None, 65536, true))
                    {
                        using (System.Security.Cryptography.IncrementalHash hash = System.Security.Cryptography.IncrementalHash.CreateHash(System.Security.Cryptography.HashAlgorithmName.SHA256))
                        {
                            byte[] buffer = new byte[65536];
                            long total = 0;
                            long lastReported = 0;
                            while (true)
                            {
                                int read = await input.ReadAsync(buffer).ConfigureAwait(false);
                                if (read <= 0) break;
                                total += read;
                                // Aborts as soon as the stream goes past the expected size, so
                                // disk use never exceeds IssuedAt bytes.
                                if (total > record.IssuedAt)
                                    throw new InvalidDataException(AppHost.StringTable.Bj());
                                hash.AppendData(buffer, 0, read);
                                await output.WriteAsync(buffer.AsMemory(0, read)).ConfigureAwait(false);
                                // Reports once more than 256 KiB has arrived since the last
                                // report. With 64 KiB reads, the first report comes at 327680
                                // bytes, which is 0.03125 of a 10 MiB package.
                                if (total - lastReported > 262144)
                                {
                                    lastReported = total;
                                    ReportProgress(Translator.Translate(AppHost.StringTable.kV()), (double)total / record.IssuedAt);
                                }
                            }
                            // A short stream fails here even when no Content-Length was sent.
                            if (total != record.IssuedAt) throw new InvalidDataException(AppHost.StringTable.Bj());
                            // An exact string comparison, so Nonce must already be lowercase hex.
                            if (System.Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant() != record.Nonce)
                                throw new InvalidDataException(AppHost.StringTable.ajQ());
                        }
                    }
                }
            }
        }

        public static void ExtractArchive(string archivePath, string destination)
        {
            // The trailing separator makes the prefix check below reject sibling paths such as a
            // folder whose name merely starts with the destination name.
            string root = System.IO.Path.GetFullPath(destination) + System.IO.Path.DirectorySeparatorChar;
            Directory.CreateDirectory(root);

            using (System.IO.Compression.ZipArchive zip = System.IO.Compression.ZipFile.OpenRead(archivePath))
            {
                // Caps the entry count at 4000 and, below, the total declared uncompressed size at
                // 2 GiB, before much is written.
                if (zip.Entries.Count > 4000)
                    throw new InvalidDataException(AppHost.StringTable.acM());
                long total = 0;
                foreach (System.IO.Compression.ZipArchiveEntry entry in zip.Entries)
                {
                    total += entry.Length;
                    if (total > 2147483648)
                        throw new InvalidDataException(AppHost.StringTable.acm());

                    // Backslashes are normalised first, so the segment and prefix checks see
                    // Windows-style names too.
                    string name = entry.FullName.Replace('\\', '/');
                    // Rejects rooted names, any EK() segment and any colon, which also covers
                    // drive letters and alternate data stream syntax.
                    if (name.StartsWith('/') || name.Split('/').Any(segment => segment == AppHost.StringTable.EK()) || name.Contains(':'))
                        throw new InvalidDataException(AppHost.StringTable.acN());
                    // A second check runs on the fully resolved path, in case anything the string
                    // checks missed still escapes the root.
                    string target = System.IO.Path.GetFullPath(System.IO.Path.Combine(root, name));
                    if (!target.StartsWith(root, System.StringComparison.Ordinal))
                        throw new InvalidDataException(AppHost.StringTable.acN());

                    // Names ending in a slash are directory entries and only create folders.
                    if (name.EndsWith('/'))
                        Directory.CreateDirectory(target);
                    else
                    {
                        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(target));
                        // Overwrite is off, so a duplicate entry name fails the whole extraction.
                        System.IO.Compression.ZipFileExtensions.ExtractToFile(entry, target, false);
                    }
                }
                // The package must contain both the EL() and EI() files at its root; later steps
                // launch EL() and hash EI().
                if (!File.Exists(System.IO.Path.Combine(root, AppHost.StringTable.EL())) || !File.Exists(System.IO.Path.Combine(root, AppHost.StringTable.EI())))
                    throw new InvalidDataException(AppHost.StringTable.acn());
            }
        }

        private static string HashFile(string path)
        {
            // Produces the same lowercase hex SHA-256 format that DownloadPackage compares
            // against.
            using (System.IO.FileStream stream = File.OpenRead(path)) return System.Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(stream)).ToLowerInvariant();
        }

        /// <summary>
        /// Starts EL() from the staged folder. The argument order is acO(), aco(), yc(), this
        /// process id, then the target directory, which is the layout ApplyFromArguments parses
        /// after finding yc().
        /// </summary>
        private static void LaunchAndQuit(string updateFolder, string targetDirectory)
        {
            System.Diagnostics.ProcessStartInfo startInfo = new System.Diagnostics.ProcessStartInfo(System.IO.Path.Combine(updateFolder, AppHost.StringTable.EL()))
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = updateFolder,
            };
            foreach (string argument in new[] { AppHost.StringTable.acO(), AppHost.StringTable.aco(), AppHost.StringTable.yc(), System.Environment.ProcessId.ToString(), targetDirectory })
                startInfo.ArgumentList.Add(argument);
            System.Diagnostics.Process.Start(startInfo);

            // Quitting lets this process exit, which ApplyUpdateFiles waits for, for up to 30
            // seconds, before overwriting files.
            RunOnMainThread(() => (Godot.Engine.GetMainLoop() as SceneTree)?.Quit());
        }

        private static void LaunchInstalled(string folder)
        {
            // StartProcess swallows launch errors, so the quit below happens even if the new copy
            // fails to start.
            StartProcess(System.IO.Path.Combine(folder, AppHost.StringTable.EL()), folder);
            RunOnMainThread(() => (Godot.Engine.GetMainLoop() as SceneTree)?.Quit());
        }

        /// <summary>
        /// Drops the view reference without freeing the node, and clears both flags.
        /// </summary>
        public static void ResetState()
        {
            Busy = false;
            Blocking = false;
            view = null;
        }

        public static bool HasUpdateArgument(string[] arguments)
        {
            return System.Array.IndexOf(arguments, AppHost.StringTable.yc()) >= 0;
        }

        public static string ApplyFromArguments(string[] arguments, bool restart = true)
        {
            int index = System.Array.IndexOf(arguments, AppHost.StringTable.yc());
            // Needs two values after yc(): if yc() sits at index 3, the array must have at least 6
            // items, and the next item must parse as an integer process id.
            if (index < 0 || index + 2 >= arguments.Length || !int.TryParse(arguments[index + 1], out int processId))
                return AppHost.StringTable.acP();
            string targetDirectory = System.IO.Path.GetFullPath(arguments[index + 2]);
            // The source is the directory of the running executable, meaning the staged copy
            // applies itself to the target.
            return ApplyUpdateFiles(System.IO.Path.GetFullPath(System.IO.Path.GetDirectoryName(OS.GetExecutablePath()) ?? AppHost.StringTable.aI()), targetDirectory, processId, restart);
        }

        public static string ApplyUpdateFiles(string sourceDirectory, string targetDirectory, int processId, bool restart)
        {
            // Trailing separators are trimmed so the prefix test below compares paths in a
            // consistent form.
            string source = System.IO.Path.GetFullPath(sourceDirectory).TrimEnd(System.IO.Path.DirectorySeparatorChar);
            targetDirectory = System.IO.Path.GetFullPath(targetDirectory).TrimEnd(System.IO.Path.DirectorySeparatorChar);
            string updateRoot = System.IO.Path.Combine(targetDirectory, AppHost.StringTable.acL()) + System.IO.Path.DirectorySeparatorChar;
            // Only folders inside the target's own acL() staging folder may be applied; the
            // comparison ignores case.
            if (!(source + System.IO.Path.DirectorySeparatorChar).StartsWith(updateRoot, System.StringComparison.OrdinalIgnoreCase))
                return AppHost.StringTable.acp();
            // The target must contain EL() or EI() to be treated as an existing install.
            if (!File.Exists(System.IO.Path.Combine(targetDirectory, AppHost.StringTable.EL())) && !File.Exists(System.IO.Path.Combine(targetDirectory, AppHost.StringTable.EI())))
                return AppHost.StringTable.acQ();
            (bool sourceValid, string sourceError) = IntegrityVerifier.VerifyManifest(source);
            // The source manifest is checked before the target is touched at all.
            if (!sourceValid)
                return AppHost.StringTable.WM() + sourceError;

            // Waits up to 30 seconds for the old game to exit. A process that is already gone
            // makes GetProcessById throw, which is ignored, and the copy proceeds after the
            // timeout either way.
            if (processId > 0)
            {
                try
                {
                    using (System.Diagnostics.Process process = System.Diagnostics.Process.GetProcessById(processId))
                        process.WaitForExit(30000);
                }
                catch (Exception) { }
            }

            // Paths are made relative so the same name addresses the source, the target and the
            // backup.
            List<string> files = Directory.EnumerateFiles(source, AppHost.StringTable.acq(), SearchOption.AllDirectories)
                .Select(file => System.IO.Path.GetRelativePath(source, file))
                .ToList();
            // The backup lives under the target's acL() folder, in a subfolder stamped with the
            // current UTC time.
            string backupDirectory = System.IO.Path.Combine(targetDirectory, AppHost.StringTable.acL(), AppHost.StringTable.acR() + DateTime.UtcNow.ToString(AppHost.StringTable.acr()));
            List<string> copied = new List<string>();
            try
            {
                foreach (string relativePath in files)
                {
                    string destinationPath = System.IO.Path.Combine(targetDirectory, relativePath);
                    // Only files that already exist are backed up. During rollback, a missing
                    // backup therefore means the file was new and should be deleted.
                    if (File.Exists(destinationPath))
                    {
                        string backupPath = System.IO.Path.Combine(backupDirectory, relativePath);
                        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(backupPath));
                        RetryFileOperation(() => File.Copy(destinationPath, backupPath, true));
                    }
                    Directory.CreateDirectory(System.IO.Path.GetDirectoryName(destinationPath));
                    RetryFileOperation(() => File.Copy(System.IO.Path.Combine(source, relativePath), destinationPath, true));
                    // A path is recorded only after its copy succeeds, so rollback touches exactly
                    // the files that were replaced.
                    copied.Add(relativePath);
                }
            }
            catch (Exception exception)
            {
                // Restores each replaced file from its backup, or deletes files the update added.
                // Each step is best effort.
                foreach (string relativePath in copied)
                {
                    string backupPath = System.IO.Path.Combine(backupDirectory, relativePath);
                    try
                    {
                        if (File.Exists(backupPath))
                            File.Copy(backupPath, System.IO.Path.Combine(targetDirectory, relativePath), true);
                        else
                            File.Delete(System.IO.Path.Combine(targetDirectory, relativePath));
                    }
                    catch (Exception) { }
                }
                // Even after a rollback, the previous game is restarted when requested.
                if (restart)
                    StartProcess(System.IO.Path.Combine(targetDirectory, AppHost.StringTable.EL()), targetDirectory);
                return AppHost.StringTable.acS() + exception.Message;
            }

            (bool targetValid, string targetError) = IntegrityVerifier.VerifyManifest(targetDirectory);
            // The restart happens before the target verification result is reported, so the game
            // starts even if the check failed.
            if (restart)
                StartProcess(System.IO.Path.Combine(targetDirectory, AppHost.StringTable.EL()), targetDirectory);
            if (!targetValid)
                return AppHost.StringTable.acs() + targetError;
            // On success, reports the number of files copied.
            return AppHost.StringTable.acT() + files.Count;
        }

        /// <summary>
        /// Retries only on IOException and UnauthorizedAccessException, as when the old executable
        /// is still locked. Attempts 0 to 39 sleep 250 ms, which is up to 10 seconds in total, and
        /// the 41st failure propagates. Other exception types propagate at once.
        /// </summary>
        private static void RetryFileOperation(Action operation)
        {
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    operation();
                    return;
                }
                catch (IOException) when (attempt < 40)
                {
                    System.Threading.Thread.Sleep(250);
                }
                catch (UnauthorizedAccessException) when (attempt < 40)
                {
                    System.Threading.Thread.Sleep(250);
                }
            }
        }

        private static void StartProcess(string fileName, string workingDirectory)
        {
            try
            {
                // Shell execution is used, and every launch error is swallowed, so callers
                // continue to quit or return their status.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(fileName) { UseShellExecute = true, WorkingDirectory = workingDirectory });
            }
            catch (Exception) { }
        }

        public static void CleanOldUpdates()
        {
            // remove sibling temp directories left by previous instances.
            string folder = System.IO.Path.Combine(ExecutableDirectory ?? AppHost.StringTable.aI(), AppHost.StringTable.acL());
            if (!Directory.Exists(folder))
                return;
            cleanupTask = System.Threading.Tasks.Task.Run(async () =>
            {
                // The 4-second delay runs off the main thread, so startup is not held up. Each
                // entry is then deleted separately, and locked entries are skipped.
                await System.Threading.Tasks.Task.Delay(4000).ConfigureAwait(false);
                foreach (string directory in Directory.EnumerateDirectories(folder))
                {
                    try { Directory.Delete(directory, true); } catch (Exception) { }
                }
                foreach (string file in Directory.EnumerateFiles(folder))
                {
                    try { File.Delete(file); } catch (Exception) { }
                }
            });
        }
    }
}
