namespace GarmeTo.POS;

/// <summary>
/// Application bootstrap (Windows).
///
/// App.xaml declares the shared Application.Resources (page/text colours and
/// the Label/Button styles).
/// </summary>
public partial class App : Application
{
    /// <summary>
    /// Builds the app; the Label and Button styles come from App.xaml resources.
    /// </summary>
    public App()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Every window request gets a fresh MainPage, so no page state survives between windows.
    /// </summary>
    protected override Window CreateWindow(IActivationState? activationState) =>
        new Window(new MainPage());
}
