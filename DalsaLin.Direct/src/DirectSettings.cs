using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DalsaLin.Direct;

/// <summary>An update that was found, with the file to fetch it from.</summary>
public sealed record StoredUpdate(
	string Version,
	string Download,
	string Notes,
	string? File = null,
	long Length = 0,
	string? Sha256 = null,
	string? Signature = null,
	bool Critical = false)
{
}

/// <summary>
/// One Code re-alert, usually a critical fix for the same version, and when it was shown.
/// </summary>
public sealed record UpdateAlert(string Version, DateTimeOffset Date);

/// <summary>
/// What the owner has chosen in Settings and what the direct channel has decided since: the
/// install counter's identifier, when it was sent and when it last asked for an update.
/// On by default for both; the counter sends only an identifier and version numbers.
/// </summary>
public sealed class DirectSettings : IInstallCountSettings, IReviewSettings
{
	/// <summary>
	/// Property names become snake_case keys, so renaming a State property renames its key. A key
	/// that is missing when the file is read keeps the State default, and null values are left out
	/// when writing.
	/// </summary>
	static readonly JsonSerializerOptions Json = new()
	{
		WriteIndented = true,
		DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
		PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower
	};
	readonly string? _path;
	readonly State _state;

	/// <param name="path">The file to read and write; null keeps the choices in memory only.</param>
	public DirectSettings(string? path)
	{
		_path = path;
		_state = Load(path);
	}

	/// <summary>Anything was changed, by the owner or by the channel.</summary>
	public event Action? Changed;

	public bool CountInstallation
	{
		get => _state.CountInstallation;
		set => Set(() => _state.CountInstallation = value);
	}

	public bool CheckForUpdates
	{
		get => _state.CheckForUpdates;
		set => Set(() => _state.CheckForUpdates = value);
	}

	/// <summary>Whether the counter sends; the name <see cref="IInstallCountSettings"/> uses.</summary>
	bool IInstallCountSettings.Enabled => CountInstallation;

	/// <summary>The random identifier, created when first needed and then kept.</summary>
	public string? Install
	{
		get => _state.Install;
		set => Set(() => _state.Install = value);
	}

	/// <summary>The UTC day that was last sent, so one day sends once.</summary>
	public string? LastSentDay
	{
		get => _state.LastSentDay;
		set => Set(() => _state.LastSentDay = value);
	}

	public DateTimeOffset? LastUpdateCheck
	{
		get => _state.LastUpdateCheck;
		set => Set(() => _state.LastUpdateCheck = value);
	}

	/// <summary>The newer version and its file, kept until it is installed.</summary>
	public StoredUpdate? AvailableUpdate
	{
		get => _state.AvailableUpdate;
		set => Set(() => _state.AvailableUpdate = value);
	}

	/// <summary>The version whose first announcement has been shown, so opening Code again does not repeat it.</summary>
	public string? AnnouncedUpdate
	{
		get => _state.AnnouncedUpdate;
		set => Set(() => _state.AnnouncedUpdate = value);
	}

	/// <summary>The critical fix already shown, so opening Code again does not repeat it.</summary>
	public UpdateAlert? CriticalUpdateAlert
	{
		get => _state.CriticalUpdateAlert;
		set => Set(() => _state.CriticalUpdateAlert = value);
	}

	public bool ReviewSent
	{
		get => _state.ReviewSent;
		set => Set(() => _state.ReviewSent = value);
	}

	/// <summary>What was written in the Settings card, so closing it does not lose the note.</summary>
	public ReviewDraft? Draft
	{
		get => _state.ReviewDraft;
		set => Set(() => _state.ReviewDraft = value);
	}

	/// <summary>
	/// Every set saves, even when the value is unchanged. Changed is raised after the save, so a
	/// handler that reads the file sees the new value.
	/// </summary>
	void Set(Action change)
	{
		change();
		Save();
		Changed?.Invoke();
	}

	/// <summary>
	/// A file that is missing, unreadable or malformed, or that holds a JSON null, starts over from
	/// the defaults, so both options are on again.
	/// </summary>
	static State Load(string? path)
	{
		try
		{
			return path is not null && File.Exists(path)
				&& JsonSerializer.Deserialize<State>(File.ReadAllText(path), Json) is State saved
				? saved : new State();
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
		{
			return new State();
		}
	}

	void Save()
	{
		if (_path is null)
			return;

		try
		{
			// The folder is created first so that the first save on a new profile does not fail.
			Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
			// The state is written to a temporary file and moved over the real one. A crash
			// mid-write then leaves the old file whole, instead of a truncated one that would load
			// as defaults.
			string temporary = _path + ".tmp";
			File.WriteAllText(temporary, JsonSerializer.Serialize(_state, Json));
			File.Move(temporary, _path, overwrite: true);
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
		{
			// A setting that will not save simply is not saved this run.
		}
	}

	/// <summary>
	/// These initializers are the defaults for a new or unreadable file and for any key the file
	/// does not have.
	/// </summary>
	sealed class State
	{
		public bool CountInstallation { get; set; } = true;

		public bool CheckForUpdates { get; set; } = true;

		public string? Install { get; set; }

		public string? LastSentDay { get; set; }

		public DateTimeOffset? LastUpdateCheck { get; set; }

		public StoredUpdate? AvailableUpdate { get; set; }

		public string? AnnouncedUpdate { get; set; }

		public UpdateAlert? CriticalUpdateAlert { get; set; }

		public bool ReviewSent { get; set; }

		public ReviewDraft? ReviewDraft { get; set; }
	}
}
