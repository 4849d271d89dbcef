using System.Windows;
using DalsaLin;
using DalsaLin.Direct;

namespace DalsaLin.Shell;

/// <summary>Checks for new releases in the background and tells the user about them.</summary>
public sealed class UpdateNotifier
{
	readonly UpdateChecker checker;
	readonly Func<bool> isBusy;
	AlertDialog? _dialog;
	/// <summary>
	/// _checkedSinceLaunch makes the first background pass of each launch always check, and marks
	/// the first announcement of a launch. _menuCheck stops a menu check from running twice at
	/// once.
	/// </summary>
	bool _checkedSinceLaunch, _menuCheck;

	[System.Runtime.InteropServices.DllImport("shell32.dll")]
	static extern int SHQueryUserNotificationState(out int state);

	/// <summary>
	/// isBusy is polled every 30 seconds before a notice is shown, so it should be cheap and answer
	/// on the calling thread.
	/// </summary>
	public UpdateNotifier(UpdateChecker checker, Func<bool> isBusy)
	{
		this.checker = checker;
		this.isBusy = isBusy;
	}

	/// <summary>Launched by the updater: install as soon as we find the release.</summary>
	public bool InstallsAtOnce { get; init; }

	/// <summary>The newest release published so far; <see langword="null"/> when we are up to date.</summary>
	public UpdateInfo? Available
	{
		get
		{
			// Rebuilt from settings on every read. A stored release that is no longer newer than
			// this copy, for example once it has been installed, reads as null.
			var stored = DirectApp.Settings.AvailableUpdate;
			var version = stored == null ? null : UpdateManifest.ParseVersion(stored.Version);
			if (version == null || !UpdateManifest.IsNewer(version, CurrentVersion)) return null;

			UpdateInstaller? installer = null;
			// An installer is offered only when file, a positive length, hash and signature are
			// all stored, and UpdateManifest.Link gives back the same address for the file.
			// Otherwise the release is offered through its download page.
			if (stored is { File: { } file, Length: > 0 and var length, Sha256: { } hash, Signature: { } signature }
				&& Uri.TryCreate(file, UriKind.Absolute, out var fileUri)
				&& UpdateManifest.Link(file, UpdateManifest.DefaultDownload) == fileUri)
			{
				// A signature that isn't valid Base64 leaves the installer null instead of failing
				// the whole read.
				try { installer = new UpdateInstaller(fileUri, length, hash, Convert.FromBase64String(signature)); }
				catch (FormatException) { }
			}
			return new UpdateInfo(version,
				UpdateManifest.Link(stored.Download, UpdateManifest.DefaultDownload),
				UpdateManifest.Link(stored.Notes, UpdateManifest.DefaultNotes),
				installer, stored.Critical);
		}
	}

	/// <summary>Checks once a day in the background, starting shortly after launch, and reminds of a known critical release in between.</summary>
	public async void Start(CancellationToken stop)
	{
		try
		{
			// The first check comes 5 seconds after launch when started by the updater, otherwise
			// after 60 seconds.
			await Task.Delay(TimeSpan.FromSeconds(InstallsAtOnce ? 5 : 60), stop);
			while (!stop.IsCancellationRequested)
			{
				var now = DateTimeOffset.UtcNow;
				// A check is due on the first pass of each launch, when none is recorded, a day
				// after the last one, or when the last one lies in the future because the clock
				// went back.
				var due = !_checkedSinceLaunch
					|| DirectApp.Settings.LastUpdateCheck is not { } last
					|| now - last >= TimeSpan.FromDays(1)
					|| now < last;
				// Failures other than cancellation are swallowed, so one bad check doesn't end the
				// loop.
				try
				{
					// Between due checks, only an already known critical release is reminded of.
					if (DirectApp.Settings.CheckForUpdates || InstallsAtOnce)
						if (due) await CheckAsync(true, stop);
						else if (Available is { Critical: true } knowledge && ShouldAnnounce(knowledge, false))
							await AnnounceAsync(knowledge, stop);
				}
				catch (Exception e) when (e is not OperationCanceledException) { }
				// The loop wakes hourly. The one-day rule decides whether it really asks the
				// server.
				await Task.Delay(TimeSpan.FromHours(1), stop);
			}
		}
		catch (OperationCanceledException) { }
	}

	/// <summary>Asks the server whether a newer version is published and remembers what it says. Works no matter what the toggles do.</summary>
	public async Task<UpdateCheck> CheckAsync(bool announce, CancellationToken stop = default)
	{
		var check = await checker.CheckAsync(CurrentVersion, ThisPC.WindowsVersion, stop);
		// A failed check leaves LastUpdateCheck and the stored release as they were, so the next
		// hourly pass tries again.
		if (check.Status is not (UpdateStatus.UpToDate or UpdateStatus.Available)) return check;

		DirectApp.Settings.LastUpdateCheck = DateTimeOffset.UtcNow;
		// Read before the flag is set, or no check would ever count as the first.
		var first = !_checkedSinceLaunch;
		_checkedSinceLaunch = true;
		if (check is { Status: UpdateStatus.Available, Update: { } found })
		{
			var installer = found.Installer;
			// Stored as text, with the signature in Base64, so that Available can rebuild it after
			// a restart.
			DirectApp.Settings.AvailableUpdate = new StoredUpdate(Format(found.Version),
				found.Download.AbsoluteUri, found.Notes.AbsoluteUri,
				installer?.File.AbsoluteUri, installer?.Length ?? 0, installer?.Sha256,
				installer == null ? null : Convert.ToBase64String(installer.Signature), found.Critical);
			if (InstallsAtOnce && installer != null)
			{
				// He asked the updater to get him this version, so he is already waiting for it.
				SelfUpdate.Shared.Install(found);
				return check;
			}
			if (announce && ShouldAnnounce(found, first)) await AnnounceAsync(found, stop);
		}
		else DirectApp.Settings.AvailableUpdate = null;
		return check;
	}

	/// <summary>Whether a release found just now is one to tell the user about, given what was announced before.</summary>
	static bool ShouldAnnounce(UpdateInfo update, bool firstCheckSinceLaunch)
		=> UpdateAnnouncement.ShouldAnnounce(Format(update.Version), update.Critical,
			DirectApp.Settings.AnnouncedUpdate,
			DirectApp.Settings.CriticalUpdateAlert is { } alert ? (alert.Version, alert.Date) : null,
			firstCheckSinceLaunch, DateTimeOffset.UtcNow);

	/// <summary>Waits until the shell is idle and Windows accepts notices, then shows <paramref name="update"/> unless it was announced in the meantime or another release replaced it.</summary>
	async Task AnnounceAsync(UpdateInfo update, CancellationToken stop)
	{
		// Taken before waiting, so a critical alert shown from the menu during the wait counts as
		// announced.
		var decided = DateTimeOffset.UtcNow;
		// A dialog never appears at once: the shell may be busy, and the machine may be waiting on his attention instead.
		while (isBusy() || !UserAcceptsNotices()) await Task.Delay(TimeSpan.FromSeconds(30), stop);

		var version = Format(update.Version);
		var announced = update.Critical
			? DirectApp.Settings.CriticalUpdateAlert is { } alert && alert.Version == version && alert.Date >= decided
			: DirectApp.Settings.AnnouncedUpdate == version;
		// Checked again after the wait: updates may have been switched off, or Available now names
		// another release, or none.
		if (announced || !DirectApp.Settings.CheckForUpdates || Available?.Version != update.Version) return;
		Show();
	}

	/// <summary>Tells the user about the available release and offers to install or download it, or to read what is new. Can be asked for again.</summary>
	public async void Show()
	{
		var update = Available;
		if (update == null) return;

		var version = Format(update.Version);
		// Recorded before the dialog opens, so a background announcement doesn't repeat while it
		// stands.
		DirectApp.Settings.AnnouncedUpdate = version;
		if (update.Critical) DirectApp.Settings.CriticalUpdateAlert = new UpdateAlert(version, DateTimeOffset.UtcNow);
		if (_dialog != null)
		{
			// One conversation about it is enough, however often he asks while it stands.
			_dialog.BringToFront();
			return;
		}

		// Without an installer for this PC, the download page is offered instead.
		if (update.Installer == null)
			_dialog = new AlertDialog(Strings.Get("Update_Title"),
				string.Format(Strings.Get("Update_Text"), version, AppInfo.Version),
				[Strings.Get("Update_Download"), Strings.Get("Update_WhatsNew"), Strings.Get("Update_Later")], 2, 0);
		else
			_dialog = update.Critical
				? new AlertDialog(string.Format(Strings.Get("Update_CriticalTitle"), version),
					string.Format(Strings.Get("Update_CriticalText"), AppInfo.Version),
					[Strings.Get("Update_Install"), Strings.Get("Update_WhatsNew"), Strings.Get("Update_Later")], 2, 0)
				: new AlertDialog(string.Format(Strings.Get("Update_InstallTitle"), version),
					string.Format(Strings.Get("Update_InstallText"), AppInfo.Version),
					[Strings.Get("Update_Install"), Strings.Get("Update_WhatsNew"), Strings.Get("Update_Later")], 2, 0);
		var answer = await _dialog.Present();
		// Cleared before acting on the answer, so a later Show opens a fresh dialog.
		_dialog = null;
		// 0 is the first button and 1 the second. Any other answer, such as Later, does nothing.
		if (answer == 0)
			if (update.Installer == null) ThisPC.Open(update.Download);
			else SelfUpdate.Shared.Install(update);
		else if (answer == 1) ThisPC.Open(update.Notes);
	}

	/// <summary>The check behind the "Check for Updates" item: it shows what is new if there is anything, and says how the last attempt went if not.</summary>
	public async void CheckFromMenu()
	{
		// A second click while a check or its result dialog is still open is ignored.
		if (_menuCheck) return;
		_menuCheck = true;
		try
		{
			UpdateCheck check;
			// Any exception is reported like a server error, through the default branch of
			// CheckResult.
			try { check = await CheckAsync(false); }
			catch (Exception) { check = new UpdateCheck(UpdateStatus.Failed, null); }
			if (check.Status == UpdateStatus.Available) { Show(); return; }

			var (title, text) = CheckResult(check.Status);
			await new AlertDialog(title, text, [Strings.Get("Update_OK")], 0, 0).Present();
		}
		finally { _menuCheck = false; }
	}

	/// <summary>What it says when the check is asked for by hand and there was nothing to offer him.</summary>
	internal static (string Title, string Text) CheckResult(UpdateStatus status) => status switch
	{
		UpdateStatus.UpToDate => (Strings.Get("Update_UpToDateTitle"),
			string.Format(Strings.Get("Update_UpToDateText"), AppInfo.Version)),
		UpdateStatus.Offline => (Strings.Get("Update_CheckFailedTitle"), Strings.Get("Update_ErrorOffline")),
		_ => (Strings.Get("Update_CheckFailedTitle"), Strings.Get("Update_ErrorServer")),
	};

	/// <summary>Whether Windows is willing to have a notice pop up over what he is doing right now.</summary>
	static bool UserAcceptsNotices()
	{
		// A failed query, state 5, or an exception all let the notice through, so a notice is
		// never held back for good.
		try { return SHQueryUserNotificationState(out var state) != 0 || state == 5; }
		catch (Exception) { return true; }
	}

	/// <summary>The version as the site and the Windows entry show it: 1.0.2, or 1.0.2.1 when a build has a number of its own.</summary>
	public static string Format(Version version)
		=> version.Revision > 0 ? version.ToString(4) : version.ToString(3);

	/// <summary>The version this copy is, normalised for comparing with the published ones.</summary>
	public static Version CurrentVersion { get; } = UpdateManifest.Normalize(
		typeof(UpdateNotifier).Assembly.GetName().Version ?? new Version(1, 0));
}
