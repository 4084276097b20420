/*
 * Page navigation for the main window: NavPage names each page, and NavigationService builds the
 * page's view model from its factory on every visit, so each page opens with current data.
 */
using BrasaNo.Desktop.ViewModels;

namespace BrasaNo.Desktop.Services;

public enum NavPage
{
    Painel,
    Campanhas,
    Conteudos,
    Grupos,
    Agendamentos,
    Relatorios,
    Stories,
    Configuracoes,
    Ajuda,
    Licenca,
}

public interface INavigationService
{
    event Action? Navigated;
    ViewModelBase? CurrentViewModel { get; }
    void NavigateTo(NavPage page);
}

public sealed class NavigationService : INavigationService
{
    private readonly IReadOnlyDictionary<NavPage, Func<ViewModelBase>> _factories;

    public NavigationService(IReadOnlyDictionary<NavPage, Func<ViewModelBase>> factories) => _factories = factories;

    public event Action? Navigated;
    public ViewModelBase? CurrentViewModel { get; private set; }

    public void NavigateTo(NavPage page)
    {
        CurrentViewModel = _factories[page]();
        Navigated?.Invoke();
    }
}
