/*
 * Shows a web view bound to its view model, keeps screen security protection on only while the
 * page is visible, and swaps in the view model's report once navigation reaches an address
 * containing a fixed marker.
 */
using Plugin.Maui.ScreenSecurity;
using ObroZa.Client.Maui.PageModels;
using ObroZa.Client.Maui.Services;

namespace App.VideoPlayback;

public partial class McqWebPage : ContentPage
{
    private readonly IScreenSecurity _screenService;

    public McqWebPage(IScreenSecurity screenSecurity, McqWebPageModel vm)
	{
		InitializeComponent();
		BindingContext = vm;
        _screenService = screenSecurity;
	}

    public McqWebPageModel ViewModel => (McqWebPageModel)BindingContext;

    private async void webviewMcqWebPage_Navigating(object sender, WebNavigatingEventArgs e)
    {
        try
		{
			// Other addresses pass through untouched; a missing URL leaves state null, so reading
			// Value throws and the empty catch ends the handler.
			var state = e?.Url?.Contains("webpageMcqSignalrQuestionAfter");
            if (!state.Value) return;

            webviewMcqWebPage.Source = await ViewModel.ShowReport();
        }
		catch (Exception)
		{
		}
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        _screenService.ActivateScreenSecurityProtection();
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        _screenService.DeactivateScreenSecurityProtection();
    }
}
