/*
 * Composition root: builds the database, licensing, publisher, runner and view models by hand,
 * starts the story scheduler and shows the main window. The licence API address and token public
 * key come from the appsettings.json beside the program.
 */
using System.Text.Json;
using System.Windows;
using BrasaNo.Core;
using BrasaNo.Core.Licensing;
using BrasaNo.Core.Services;
using BrasaNo.Data;
using BrasaNo.Data.Repositories;
using BrasaNo.Data.Sqlite;
using BrasaNo.Desktop.Services;
using BrasaNo.Desktop.ViewModels;
using BrasaNo.Desktop.Views;

namespace BrasaNo.Desktop;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // Everything the app keeps sits under this one folder: the database, the licence store,
        // the downloaded updates and the WebView2 profile.
        var dataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BrasaNo");
        var db = new DatabaseContext(Path.Combine(dataFolder, "brasano.db"));
        // The tables must exist before any repository runs. Because every statement is CREATE IF
        // NOT EXISTS, later starts keep the existing data.
        SchemaInitializer.EnsureCreated(db);
        var campaignRepo = new CampaignRepository(db);
        var contentRepo = new ContentRepository(db);
        var groupRepo = new GroupRepository(db);
        var queueRepo = new QueueRepository(db);
        var reportRepo = new ReportRepository(db);
        var scheduleRepo = new ScheduleRepository(db);
        var settingsRepo = new SettingsRepository(db);
        var storyRepo = new StoryRepository(db);

        // A missing file or a missing property throws here, before any window opens. The
        // JsonDocument is disposed at the end of OnStartup, but by then only the extracted strings
        // are still in use.
        using var settings = JsonDocument.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "appsettings.json")));
        var apiClient = new LicenseApiClient(settings.RootElement.GetProperty("LicenseApiUrl").GetString()!);
        var verifier = new TokenVerifier(settings.RootElement.GetProperty("TokenPublicKey").GetString()!);
        // One LicenseApiClient is shared by the licence service and the update service.
        var license = new LicenseService(apiClient, verifier, new FileLicenseStore(dataFolder), new DeviceKeyManager(), appVersion: AppInfo.Version);
        var updates = new UpdateService(apiClient, AppInfo.Version, Path.Combine(dataFolder, "Updates"));

        // A single AppState is shared by the publisher, the shell and the page view models, so a
        // status change shows everywhere.
        var appState = new AppState();
        var publisher = new WebViewPublisher(appState, Path.Combine(dataFolder, "WebView2Profile"));
        var queueBuilder = new QueueBuilder(queueRepo);
        var runner = new CampaignRunner(queueRepo, groupRepo, contentRepo, reportRepo, publisher);
        var scheduler = new StoryScheduler(storyRepo, publisher);
        // The scheduler starts before the window exists. Its ticks return at once until the
        // publisher reports IsInitialized, which happens once the browser window attaches.
        scheduler.Start();

        // Unlike the other pages, which get a new view model on each visit, Grupos always returns
        // this one instance. The same instance is also handed to the shell.
        var groupsVm = new GroupsViewModel(groupRepo, publisher, appState);
        var nav = new NavigationService(new Dictionary<NavPage, Func<ViewModelBase>>
        {
            [NavPage.Painel] = () => new DashboardViewModel(contentRepo, groupRepo, scheduleRepo, reportRepo, queueRepo, storyRepo, appState),
            [NavPage.Campanhas] = () => new CampaignsViewModel(campaignRepo, appState),
            [NavPage.Conteudos] = () => new ContentsViewModel(contentRepo, campaignRepo, appState, db),
            [NavPage.Grupos] = () => groupsVm,
            [NavPage.Agendamentos] = () => new SchedulesViewModel(scheduleRepo, campaignRepo, appState),
            [NavPage.Relatorios] = () => new ReportsViewModel(reportRepo),
            [NavPage.Stories] = () => new StoriesViewModel(storyRepo, scheduler, dataFolder),
            [NavPage.Configuracoes] = () => new SettingsViewModel(settingsRepo, db, license, updates),
            [NavPage.Ajuda] = () => new HelpViewModel(settingsRepo),
            [NavPage.Licenca] = () => new LicenseViewModel(license, appState),
        });
        var shell = new ShellViewModel(nav, appState, license, campaignRepo, contentRepo, groupRepo,
            scheduleRepo, settingsRepo, queueRepo, queueBuilder, runner, publisher, groupsVm);

        new MainWindow { DataContext = shell }.Show();
        // Not awaited, so the window shows without waiting for the network.
        _ = license.SendHeartbeatAsync();
    }
}
