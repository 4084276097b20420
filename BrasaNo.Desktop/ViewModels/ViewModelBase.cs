/*
 * Common base for screen view models, giving each an empty default title.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace BrasaNo.Desktop.ViewModels;

public abstract class ViewModelBase : ObservableObject
{
    public virtual string Title => string.Empty;
}
