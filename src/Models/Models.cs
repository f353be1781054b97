/*
 * Holds the launcher's saved configuration and the runtime state the views bind to. AppSettings is
 * the root object; its Profiles each hold the apps, COM port labels and file-restore entries for
 * one launch profile. AppEntry and ComPortEntry raise PropertyChanged so views refresh when their
 * state changes. AppEntry.Status is runtime-only and left out of JSON. MigrateToProfiles must run
 * before GetActiveProfile on loaded settings: GetActiveProfile adds an empty profile when none
 * exist, and MigrateToProfiles then returns early, so the flat lists are never moved.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using DCSCockpitLauncher.Services;
using Newtonsoft.Json;

namespace DCSCockpitLauncher.Models;

/// <summary>
/// Holds one launchable program's settings plus its live Status; only Status and its two computed
/// labels raise change notifications.
/// </summary>
public class AppEntry : INotifyPropertyChanged
{
    private AppStatus _status;

    public string Name
    {
        get;
        set;
    } = "New App";

    public string Path
    {
        get;
        set;
    } = string.Empty;

    public string Arguments
    {
        get;
        set;
    } = string.Empty;

    public int StartupDelaySeconds
    {
        get;
        set;
    }

    public bool RunAsAdmin
    {
        get;
        set;
    }

    public bool RunHidden
    {
        get;
        set;
    }

    public bool MinimiseAfterLaunch
    {
        get;
        set;
    }

    public bool AutoLaunch
    {
        get;
        set;
    }

    public List<string> ProcessNames
    {
        get;
        set;
    } = new();

    public string HeliosProfile
    {
        get;
        set;
    } = string.Empty;

    public bool ForceNoAdmin
    {
        get;
        set;
    }

    [JsonIgnore]
    public AppStatus Status
    {
        get => _status;
        set
        {
            // StatusText and StatusColor are computed from Status, so they are notified too, or
            // bound views would keep the old text and colour. Every set raises all three, even
            // when the value is unchanged.
            _status = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(StatusText));
            OnPropertyChanged(nameof(StatusColor));
        }
    }

    // Labels are runtime-localised via LocaleService.Get().
    [JsonIgnore]
    public string StatusText => Status switch
    {
        AppStatus.Running  => LocaleService.Get("Running"),
        AppStatus.Failed   => LocaleService.Get("Failed"),
        AppStatus.Starting => LocaleService.Get("Starting"),
        _                  => LocaleService.Get("NotRunning"),
    };

    /// <summary>
    /// Hex colour string for the status; NotRunning and any unlisted value share the fallback.
    /// </summary>
    [JsonIgnore]
    public string StatusColor => Status switch
    {
        AppStatus.Running => "#22C55E",
        AppStatus.Failed => "#EF4444",
        AppStatus.Starting => "#F59E0B",
        _ => "#334155"
    };

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// CallerMemberName fills in the calling property's name, so a bare call from the Status setter
    /// reports "Status".
    /// </summary>
    protected void OnPropertyChanged([CallerMemberName] string? name = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}

/// <summary>
/// The default value for an unset _status is 0, so a new or freshly loaded AppEntry reads as
/// NotRunning.
/// </summary>
public enum AppStatus
{
    NotRunning,
    Starting,
    Running,
    Failed
}

public class AppSettings
{
    // v1.0 flat lists — moved into the "Default" profile by MigrateToProfiles().
    public List<AppEntry> Apps { get; set; } = new();
    public List<ComPortConfig> ComPortConfigs { get; set; } = new();
    public List<FileRestoreEntry> FileRestoreEntries { get; set; } = new();

    public List<LaunchProfile> Profiles { get; set; } = new();
    public string ActiveProfileName { get; set; } = "Default";

    public string Language { get; set; } = "en";
    public string Edition { get; set; } = string.Empty;
    public string LogFolder { get; set; } = string.Empty;
    public int GlobalLaunchDelaySeconds { get; set; }
    public bool MinimiseToTray { get; set; }
    public bool RememberWindowPosition { get; set; }
    public bool ShowSplash { get; set; }
    public bool StartWithWindows { get; set; }
    public bool ClearShaderCacheOnLaunch { get; set; }
    public bool ShowComPortsPanel { get; set; } = true;
    public double? WindowLeft { get; set; }
    public double? WindowTop { get; set; }

    public string MonitorConfigPath { get; set; } = string.Empty;
    public bool RestoreMonitorLayoutOnLaunch { get; set; }

    public string DcsInstallPath { get; set; } = string.Empty;
    public string DcsSavedGamesPath { get; set; } = string.Empty;
    public int KneeboardPosX { get; set; } = -1;
    public int KneeboardPosY { get; set; } = -1;
    public int KneeboardWidth { get; set; } = 550;
    public int KneeboardHeight { get; set; } = 800;

    // Licence data — kept in license.json, nulled before config.json is written.
    public string? SerialKey { get; set; }
    public DateTime? TrialStartDate { get; set; }
    public string? TrialHash { get; set; }

    /// <summary>
    /// Runs only when no profiles exist. The three flat lists are handed to the new "Default"
    /// profile by reference, then replaced with new empty lists so they don't duplicate the
    /// profile's data. With empty flat lists it still creates an empty "Default" profile.
    /// </summary>
    public void MigrateToProfiles()
    {
        if (Profiles.Count > 0) return;
        Profiles.Add(new LaunchProfile
        {
            Name = "Default",
            Apps = Apps,
            ComPortConfigs = ComPortConfigs,
            FileRestoreEntries = FileRestoreEntries
        });
        ActiveProfileName = "Default";
        Apps = new();
        ComPortConfigs = new();
        FileRestoreEntries = new();
    }

    /// <summary>
    /// Never returns null and may add a profile to Profiles. The name match is ordinal and
    /// case-sensitive; failing that, the first profile is used without updating ActiveProfileName.
    /// Example: profiles "Default" and "VR" with ActiveProfileName "vr" returns "Default".
    /// </summary>
    public LaunchProfile GetActiveProfile()
    {
        var profile = Profiles.FirstOrDefault(p => p.Name == ActiveProfileName) ?? Profiles.FirstOrDefault();
        if (profile == null)
        {
            profile = new LaunchProfile { Name = ActiveProfileName };
            Profiles.Add(profile);
        }
        return profile;
    }
}

public class LaunchProfile
{
    public string Name { get; set; } = "Default";
    public List<AppEntry> Apps { get; set; } = new();
    public List<ComPortConfig> ComPortConfigs { get; set; } = new();
    public List<FileRestoreEntry> FileRestoreEntries { get; set; } = new();
    public bool ApplyDcsVrSetting { get; set; }
    public bool DcsVrEnabled { get; set; }
}

public class ComPortConfig
{
    public int Port { get; set; }
    public string Label { get; set; } = string.Empty;
}

public class FileRestoreEntry
{
    public string Name { get; set; } = string.Empty;
    public string BackupPath { get; set; } = string.Empty;
    public string TargetPath { get; set; } = string.Empty;
}

/// <summary>
/// Only IsOpen and HasError raise PropertyChanged; later changes to PortNumber or Label aren't
/// announced to bindings.
/// </summary>
public class ComPortEntry : INotifyPropertyChanged
{
    private bool _isOpen;
    private bool _hasError;

    public int PortNumber { get; set; }
    public string Label { get; set; } = string.Empty;

    public bool IsOpen
    {
        get => _isOpen;
        set { _isOpen = value; OnPropertyChanged(); }
    }

    public bool HasError
    {
        get => _hasError;
        set { _hasError = value; OnPropertyChanged(); }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    protected void OnPropertyChanged([CallerMemberName] string? name = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
