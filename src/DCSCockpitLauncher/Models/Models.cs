using System.ComponentModel;
using System.Runtime.CompilerServices;
using DCSCockpitLauncher.Services;
using Newtonsoft.Json;

namespace DCSCockpitLauncher.Models;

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

    [JsonIgnore]
    public string StatusColor => Status switch
    {
        AppStatus.Running => "#22C55E",
        AppStatus.Failed => "#EF4444",
        AppStatus.Starting => "#F59E0B",
        _ => "#334155"
    };

    public event PropertyChangedEventHandler? PropertyChanged;

    protected void OnPropertyChanged([CallerMemberName] string? name = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
