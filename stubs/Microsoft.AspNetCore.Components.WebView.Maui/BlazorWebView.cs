// Stand-in for Microsoft.AspNetCore.Components.WebView.Maui (not served here): a plain BlazorWebView that renders nothing and only raises its two start-up events once it is in a window.
using System.Collections.ObjectModel;
using Microsoft.AspNetCore.Components.WebView;

namespace Microsoft.AspNetCore.Components.WebView
{
    /// <summary>
    /// Both argument types are empty here, while the library's carry the platform web view, such as
    /// the initialized event's WebView.
    /// </summary>
    public class BlazorWebViewInitializingEventArgs : EventArgs { }

    public class BlazorWebViewInitializedEventArgs : EventArgs { }
}

namespace Microsoft.AspNetCore.Components.WebView.Maui
{
    public class RootComponent
    {
        public string Selector { get; set; }
        public IDictionary<string, object?>? Parameters { get; set; }
    }

    public class BlazorWebView : View
    {
        public static readonly BindableProperty HostPageProperty = BindableProperty.Create(
            nameof(HostPage), typeof(string), typeof(BlazorWebView), null);

        bool started;

        public string? HostPage { get => (string?)GetValue(HostPageProperty); set => SetValue(HostPageProperty, value); }

        public IList<RootComponent> RootComponents { get; } = new ObservableCollection<RootComponent>();

        public event EventHandler<BlazorWebViewInitializingEventArgs>? BlazorWebViewInitializing;
        public event EventHandler<BlazorWebViewInitializedEventArgs>? BlazorWebViewInitialized;

        protected override void OnPropertyChanged(string? propertyName = null)
        {
            base.OnPropertyChanged(propertyName);
            if (propertyName == nameof(Window) && Window is not null)
                Start();
        }

        void Start()
        {
            if (started)
                return;
            started = true;
            BlazorWebViewInitializing?.Invoke(this, new BlazorWebViewInitializingEventArgs());
            BlazorWebViewInitialized?.Invoke(this, new BlazorWebViewInitializedEventArgs());
        }
    }
}
