/*
 * State shared by the view models and the publisher: the active campaign, the licence, session
 * and runner status shown in the shell, and the ids of the groups checked on the Grupos page.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using BrasaNo.Core.Models;

namespace BrasaNo.Desktop.Services;

public sealed partial class AppState : ObservableObject
{
    [ObservableProperty] private Campaign? _activeCampaign;
    [ObservableProperty] private LicenseState _licenseState = LicenseState.NaoAtivada;
    [ObservableProperty] private string _licensePlan = "";
    [ObservableProperty] private FacebookSessionState _sessionState;
    [ObservableProperty] private RunnerStatus _runnerStatus;

    public HashSet<long> SelectedGroupIds { get; } = new();
}
