/*
 * Prepares a page that shows a meeting in a WebView. When a new ShowPageRequest is assigned, the
 * meeting number and password are AES-decrypted from the product retrieve data, and the user's
 * name and email are read from storage into MeetingRequest. IsLoading is raised when a request
 * arrives and cleared only when the WebView reports that navigation has finished. Commands run
 * back, forward and reload on the WebView passed to them, and failures are shown as alerts.
 */
using System.Web;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Controls.PlatformConfiguration;
using ObroZa.Shared.Dtos.BitDevice;
using ObroZa.Shared.Dtos.PageDtos;
using ObroZa.Client.Maui.Services;
using ObroZa.Client.Maui.Utils;
using ObroZa.Shared.Constants;
using ObroZa.Shared.Exceptions;
using ObroZa.Shared.Dtos;
using ObroZa.Shared.Services.Contracts;
using Microsoft.Maui.ApplicationModel;
using ObroZa.Client.Core.Services.Contracts;

namespace ObroZa.Client.Maui.PageModels;

public partial class ZoomPageModel : ObservableObject
{
   
    [AutoInject] private IStorageService storageService = default!;
    [AutoInject] private IBitDeviceCoordinator deviceService = default!;

    /// <summary>
    /// Filled in place by OnPageRequestChanging rather than replaced, so those writes never go
    /// through this property's own setter.
    /// </summary>
    [ObservableProperty] private ZoomMeetingRequest meetingRequest = new ();

    [ObservableProperty] public RioProductDto? selectedProduct;
    [ObservableProperty] public ProductRetriveDto? selectedProductRetrieve;
    [ObservableProperty] private ShowPageRequest pageRequest;
    [ObservableProperty] public bool isLoading;

    [RelayCommand]
    private async Task WebViewNavigated(WebNavigatedEventArgs e)
    {
        // Cleared on any navigation result, success or not, which ends the loading state set when
        // the request arrived.
        IsLoading = false;
        if (e.Result != WebNavigationResult.Success)
        {
            await Shell.Current.DisplayAlert("Error while loading",e.Result.ToString(),"OK");
        }
    }

    [RelayCommand]
    private void NavigateBack(WebView webView)
    {
        if (webView.CanGoBack)
        {
            webView.GoBack();
        }   
    }
    
    [RelayCommand]
    private void NavigateForward(WebView webView)
    {
        if (webView.CanGoForward)
        {
            webView.GoForward();
        }   
    }
    
    [RelayCommand]
    private void RefreshPage(WebView webView)
    {
        webView.Reload();
    }

    [RelayCommand]
    async partial void OnPageRequestChanging(ShowPageRequest request)
    {
        try
        {
            if (request == null)
            {
                return;
            }   
        
            var cryptoService = new BCCrypt();     

            IsLoading = true;

            SelectedProduct = request.Product;

            SelectedProductRetrieve = request.ProductRetrive;
          
            // A null ProductRetrive throws here, so the catch below shows an alert and IsLoading
            // stays true.
            MeetingRequest.MeetingNumber = cryptoService.AESDecryption(SelectedProductRetrieve.EncZoomMeetingID, GetZoomKey(), false);

            MeetingRequest.MeetingPassword = cryptoService.AESDecryption(SelectedProductRetrieve.EncZoomMeetingPassword, GetZoomKey(), false);

            // The values stored under these keys become the meeting's display name and email.
            MeetingRequest.MeetingName = await storageService.GetItem("UserName");

            MeetingRequest.MeetingEmail = await storageService.GetItem("MeetingEmail");

            deviceService.SetSecure("");
        }
        catch (Exception ex)
        {
            await Shell.Current.DisplayAlert("Error Occured", ex.Message, "OK");
        }
    }    
    
    /// <summary>
    /// Supplies the AES key for both decryptions above.
    /// </summary>
    private string GetZoomKey()
    {
        return "YOUR_ZOOM_AES_KEY";
    }
}
