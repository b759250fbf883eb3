/*
 * Builds the web view address for joining a meeting. The meeting ID and password carried in the
 * page request are AES-decrypted, re-encrypted with CryptoHelper and URL-encoded. They are then
 * combined with the stored name and email of the logged-in user into a join query that becomes the
 * web view source.
 */
using ObroZa.Client.Maui.Utils;
using ObroZa.Shared.Dtos.PageDtos;
using ObroZa.Shared.Services.Contracts;

namespace App.VideoPlayback;

public partial class ZoomMeetingPage : ContentPage
{
    
    #region BIG DIRTY HACK - START
    public ZoomMeetingPage(ShowPageRequest? pageRequest, IStorageService storageService)
    {
        string? decryptionKey;
        string? zoomMeetingPassword;
        string? zoomMeetingID;
        string? encZoomMeetingPassword;
        string? encZoomMeetingID;

        // Initialize the components defined in the XAML file
        InitializeComponent();

        // Any exception in these steps is caught and discarded, which leaves the web view source
        // unset.
        try
        {
            BCCrypt bCrypt = new BCCrypt();
            decryptionKey = "<meeting-decryption-key>";
            zoomMeetingID = bCrypt.AESDecryption(pageRequest.ProductRetrive.EncZoomMeetingID, decryptionKey, false);
            // Only the re-encrypted, URL-encoded values are placed in the request; the decrypted
            // ID and password stay in locals.
            encZoomMeetingID = CryptoHelper.Encrypt(zoomMeetingID);

            ZoomMeetingRequest zoomMeetingRequest = new ZoomMeetingRequest();
            zoomMeetingRequest.MeetingNumber = System.Web.HttpUtility.UrlEncode(encZoomMeetingID);

            zoomMeetingPassword = bCrypt.AESDecryption(pageRequest.ProductRetrive.EncZoomMeetingPassword, decryptionKey, false);
            encZoomMeetingPassword = CryptoHelper.Encrypt(zoomMeetingPassword);
            zoomMeetingRequest.MeetingPassword = System.Web.HttpUtility.UrlEncode(encZoomMeetingPassword);

            // Both storage reads block synchronously inside the constructor.
            zoomMeetingRequest.MeetingName = System.Web.HttpUtility.UrlEncode(storageService.GetItem("USER_LOGGEDIN_NAME").GetAwaiter().GetResult());
            zoomMeetingRequest.MeetingEmail = System.Web.HttpUtility.UrlEncode(storageService.GetItem("USER_LOGGEDIN_EMAIL").GetAwaiter().GetResult());

            // The encoded meeting number forms the leading segment of the address, before /join.
            myWebView.Source = string.Format(@"{0}/join?prefer=1&un={1}&pwd={2}&email={3}"
                                , zoomMeetingRequest.MeetingNumber
                                , zoomMeetingRequest.MeetingName
                                , zoomMeetingRequest.MeetingPassword
                                , zoomMeetingRequest.MeetingEmail
            );
        }
        catch (Exception)
        {
        }

    }
    #endregion BIG DIRTY HACK - START

}
