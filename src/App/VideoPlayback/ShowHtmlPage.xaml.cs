using Plugin.Maui.ScreenSecurity;

namespace App.VideoPlayback;

public partial class ShowHtmlPage : ContentPage
{
    #region BIG DIRTY HACK - START
    /// <summary>
    /// The first constructor is handed it; the second takes the plugin's default.
    /// </summary>
    IScreenSecurity _screenSecurity;
    public ShowHtmlPage(IScreenSecurity screenSecurity, WebPageViewModel vm)
    {
        InitializeComponent();
        // Set the binding context to the view model
        BindingContext = vm;
        _screenSecurity = screenSecurity;
    }
    #endregion BIG DIRTY HACK - END

    public ShowHtmlPage(WebPageViewModel viewModel)
    {
        // Set the binding context to the view model
        BindingContext = viewModel;
        // Initialize the components defined in the XAML file
        InitializeComponent();
        _screenSecurity = ScreenSecurity.Default;
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        _screenSecurity.ActivateScreenSecurityProtection();
    }

    // Event handler for when the page is disappearing
    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        // The returned task is not awaited, so protection is deactivated without waiting for the
        // player to close.
        ViewModel.ClosePlayerAsync();
        _screenSecurity.DeactivateScreenSecurityProtection();
    }

    public WebPageViewModel ViewModel => (WebPageViewModel)BindingContext;
}
