using Microsoft.AspNetCore.Components.WebView;
using ObroZa.Client.Maui.PageModels;


namespace App.VideoPlayback;

public partial class ZoomPage : ContentPage
{
    public ZoomPageModel PageModel => (ZoomPageModel)BindingContext;

    public ZoomPage(ZoomPageModel zoomPageModel)
    {
        BindingContext = zoomPageModel;
        InitializeComponent();

        blazorWebView.BlazorWebViewInitialized += OnBlazorWebViewInitialized;
        blazorWebView.BlazorWebViewInitializing += OnBlazorWebViewInitializing;
    }

    void OnBlazorWebViewInitialized(object? sender, BlazorWebViewInitializedEventArgs e)
    {
        zoomMeetingView.Parameters = new Dictionary<string, object?>
        {
            ["Request"] = PageModel.MeetingRequest,
        };
    }

    void OnBlazorWebViewInitializing(object? sender, BlazorWebViewInitializingEventArgs e)
    {
# if MACCATALYST
        e.Configuration.AllowsInlineMediaPlayback = true;
        e.Configuration.MediaTypesRequiringUserActionForPlayback = WebKit.WKAudiovisualMediaTypes.None;
#endif
    }
}
