/*
 * Holds the single AppState the app creates; MainWindow reads it through Application.Current.
 */
namespace BriroLia;

public partial class App : Microsoft.UI.Xaml.Application
{
    public AppState State { get; } = new AppState();
}
