/*
 * Downloads content files for products through DownloadHandler objects kept in the shared Holder
 * lists, and lets callers pause, resume, stop and delete them. DownloadFile stores the chosen
 * content and product in SelectedContent and SelectedProduct, which the alert helpers and validity
 * checks read later, so a check can only run after DownloadFile has set them. For content already
 * on the device, CheckActivationValidity runs the device, expiry, user, serial-key, platform and
 * usage checks in order and stops at the first failure with an alert on the main thread; only a
 * full pass reaches ShowFileOpenPrompt. A paused download leaves its DownloadPackage in
 * Holder.PackageList so ResumeDownload can continue it; without one, ResumeDownload deletes the
 * file and starts over.
 */
using System.Collections.Concurrent;
using App.VideoPlayback;
using Downloader;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Storage;
using ObroZa.Client.Core.Services.Contracts;
using ObroZa.Client.Core.Utils;
using ObroZa.Shared.Dtos;
using ObroZa.Shared.Dtos.Enums;
using ObroZa.Shared.Dtos.Helpers;
using ObroZa.Shared.Dtos.PageDtos;
using ObroZa.Shared.Services.Contracts;
using Utility = ObroZa.Shared.Dtos.Helpers.Utility;

namespace ObroZa.Client.Maui.Services
{
    public partial class MauiDownloadService : IDownloadService
    {
        /// <summary>
        /// Injected services: deviceCoordinatorService answers the virtual-environment,
        /// screen-count and laptop queries, dataService supplies the analytics records and the
        /// watch-time debit, and storageService returns the stored user id and stored time as
        /// strings.
        /// </summary>
        [AutoInject] IBitDeviceCoordinator deviceCoordinatorService = default!;
        [AutoInject] IDataService dataService = default!;
        [AutoInject] IStorageService storageService = default!;

        /// <summary>
        /// Watch-time limit in seconds, set by CheckContentUsageValidity. It comes either from the
        /// content's TotalWatchTimeInSeconds when no analytics record exists, or from the content
        /// duration times the allowed watch multiple.
        /// </summary>
        long _totalWatchTimeinSeconds;
        /// <summary>
        /// Set from SerialKeyTotalAllowedDuration times 3600, so a value of 5 becomes 18000.
        /// </summary>
        long _productTotalAllowedDuration;

        public long TotalWatchTimeinSeconds { get => _totalWatchTimeinSeconds; set => _totalWatchTimeinSeconds = value; }
        public long ProductTotalAllowedDuration { get => _productTotalAllowedDuration; set => _productTotalAllowedDuration = value; }
        /// <summary>
        /// Holds whatever handler DownloadFile last assigned: either the existing handler found for
        /// busy content or a newly created one. It is null until the first assignment.
        /// </summary>
        public DownloadHandler Handler => _handler;
        /// <summary>
        /// Assigned on each DownloadFile call and read by the checks and alert messages. It stays
        /// default! until then.
        /// </summary>
        public RioContentDto SelectedContent { get; private set; } = default!;
        public RioProductDto SelectedProduct { get; private set; } = default!;

        private DownloadHandler _handler = default!;

        /// <summary>
        /// This function downloads a file from a URL using a multi-part downloader, for MAUI platform.
        /// </summary>
        /// <param name="contentDto">content item to be downloaded</param>
        /// <param name="productDto">product obj which the content belongs to</param>
        public async Task DownloadFile(RioContentDto contentDto, RioProductDto productDto)
        {
            // Stored before any check because CheckActivationValidity, ShowFileOpenPrompt and the
            // alert methods read these properties rather than the parameters.
            SelectedContent = contentDto;
            SelectedProduct = productDto;
            try
            {
                #region check validity
                // Content without a URL can be neither downloaded nor opened, so the user is
                // alerted and nothing else happens.
                if (string.IsNullOrEmpty(SelectedContent.DownloadUrl))
                {
                    // A local async void is used so InvokeOnMainThreadAsync can run it on the UI
                    // thread. The awaited invoke completes once the method reaches its first
                    // await, not when the alert is dismissed.
                    async void ShowContentNameAlert() => await Application.Current.MainPage.DisplayAlert(contentDto.Name, StringTable.Lookup(28118), StringTable.Lookup(28094));
                    await MainThread.InvokeOnMainThreadAsync(ShowContentNameAlert);
                    return;
                }

                // A file already on the device is validated and checked, not downloaded again. The
                // method returns here whether or not the checks pass.
                if (contentDto.IsDownloadedfile)
                {
                    var isActivationValid = await CheckActivationValidity();
                    if (isActivationValid)
                        await ShowFileOpenPrompt();
                    return;
                }

                // When a handler for this content is found and its download service is still busy,
                // the call does nothing, so repeated taps do not start a second transfer.
                if (Holder.DownloadList.Count > 0)
                {
                    _handler = GetDownloadHandler(contentDto);
                    if (_handler is not null)
                        if (_handler.GetDownloadService.IsBusy)
                            return;

                }

                #endregion

                RefreshProgressVisibilityForDownload(contentDto);

                #region instantiate downloading service

                //populate handler
                _handler = new DownloadHandler(contentDto.Id, SelectedProduct.Id);
                _handler.GetDownloadService.DownloadStarted += OnDownloadStarted;
                // The handler is added to Holder.DownloadList before the transfer starts, so
                // GetDownloadHandler, PauseDownload and StopDownload can find it by content id.
                Holder.DownloadList.Add(_handler);

                // Records the content under its product id in Holder.DownloadingContents.
                PopulateDownloadingListHolder(contentDto); //populate holder

                #endregion

                #region start download

                // The returned task is not awaited. DownloadFile returns as soon as the transfer
                // starts, and the catch below covers only the setup steps.
                _handler.DownloadFile(CreateItemForDownload(contentDto)).ConfigureAwait(false);

                #endregion
            }
            catch (Exception ex)
            {
                // Any exception from the steps above, such as a stored value that cannot be parsed
                // or a null nullable value, is shown as an alert with its message instead of being
                // rethrown.
                async void ShowExceptionAlert() => await Application.Current.MainPage.DisplayAlert(Resources.Strings.AppStringResources.CommonError, ex.Message, Resources.Strings.AppStringResources.OkButton);
                await MainThread.InvokeOnMainThreadAsync(ShowExceptionAlert);
            }
        }

        /// <summary>
        /// The file name is element 0 of GetFilePathAndName on the URL. RemoveFile deletes that
        /// same element, so the saved file and the deleted file are the same path. The item id is
        /// the content id as a string.
        /// </summary>
        private DownloadItem CreateItemForDownload(RioContentDto content)
        {
            return new DownloadItem()
            {
                Url = content.DownloadUrl,
                FileName = Utility.GetFilePathAndName(content.DownloadUrl)[0],
                FileType = content.Extension,
                Id = Convert.ToString(content.Id)
            };
        }

        private void OnDownloadStarted(object? sender, DownloadStartedEventArgs e)
        {

        }

        /// <summary>
        /// Scans Holder.DownloadList for the first handler whose content id matches. It returns
        /// null when none matches, and each caller in this class tests the result with is not null.
        /// </summary>
        public DownloadHandler GetDownloadHandler(RioContentDto content)
        {
            if (Holder.DownloadList.Where(handler => handler.GetContentId == content.Id).Any())
                return Holder.DownloadList.Where(handler => handler.GetContentId == content.Id).First();
            return null!;

        }

        /// <summary>
        /// Gets the product's list from Holder.DownloadingContents or creates one. If TryAdd
        /// returns false, the method returns without adding the content.
        /// </summary>
        private void PopulateDownloadingListHolder(RioContentDto content)
        {
            if (!Holder.DownloadingContents.TryGetValue(SelectedProduct.Id, out var downloadingItems))
                if (!Holder.DownloadingContents.TryAdd(SelectedProduct.Id, downloadingItems = new List<RioContentDto>()))
                    return;
            downloadingItems.Add(content);
        }

        private void RefreshProgressVisibilityForDownload(RioContentDto content)
        {

        }

        /// <summary>
        /// Show an alert if the content is not among the items of the serial key
        /// </summary>
        private async void ShowContentIdAlert()
        {
            // The message is formatted with SelectedContent.Id. CheckActivationValidity shows it
            // when the serial key's item list does not include the content.
            await Application.Current.MainPage.DisplayAlert(StringTable.Lookup(25218), string.Format(StringTable.Lookup(25232), SelectedContent.Id), StringTable.Lookup(24902));
        }

        /// <summary>
        /// Show an alert with the product details if the activation belongs to another user
        /// </summary>
        private async void ShowProductDetailsAlert()
        {
            // Shown when the stored user id differs from the product's UserId. The message is
            // filled with ProductTitle and ProductCode.
            var alertTitle = Resources.Strings.AppStringResources.UIAlert_Alert;
            var alertMessage = string.Format(Resources.Strings.AppStringResources.UIAlert_KeyExpired, SelectedProduct.ProductTitle, SelectedProduct.ProductCode);
            await Application.Current.MainPage.DisplayAlert(alertTitle, alertMessage, Resources.Strings.AppStringResources.UIAlert_OkButton);
        }

        /// <summary>
        /// Show an alert if the validity date of the activation has passed
        /// </summary>
        private async void ShowExpiryAlert()
        {
            // Shown when ValidTo is earlier than the stored time. The message includes the product
            // name and ValidTo.
            var alertTitle = Resources.Strings.AppStringResources.UIAlert_Sorry;
            var alertMessage = string.Format(Resources.Strings.AppStringResources.UIAlert_SerialLocked, SelectedProduct.Name, SelectedProduct.ValidTo);
            await Application.Current.MainPage.DisplayAlert(alertTitle, alertMessage, Resources.Strings.AppStringResources.UIAlert_OkButton);
        }

        /// <summary>
        /// Show alert if app is already activated on a different device
        /// </summary>
        private async void ShowOtherDeviceActivationAlert()
        {
            // Shown for the second device-key comparison in CheckActivationValidity. The message
            // includes SerialKeySysInfo.
            var alertTitle = Resources.Strings.AppStringResources.CommonError;
            var alertMessage = string.Format(Resources.Strings.AppStringResources.RioAlert_OthreDeviceActivation, SelectedProduct.SerialKeySysInfo);
            await Application.Current.MainPage.DisplayAlert(alertTitle, alertMessage, Resources.Strings.AppStringResources.UIAlert_OkButton);
        }

        /// <summary>
        /// Show an alert if the content has no download url
        /// </summary>
        private async void ShowNoDownloadUrlAlert()
        {
            // Used by ShowFileOpenPrompt when the content's DownloadUrl is null.
            var alertTitle = Resources.Strings.AppStringResources.AuthenticationHttpContent_AnalyticDetails;
            var alertMessage = Resources.Strings.AppStringResources.StoreFile;
            await Application.Current.MainPage.DisplayAlert(alertTitle, alertMessage, Resources.Strings.AppStringResources.UIAlert_OkButton);
        }

        /// <summary>
        /// Shown when the URL's extension is .jpg but the content's extension is neither .jpg nor
        /// .png.
        /// </summary>
        private async void ShowJpgMismatchAlert()
        {
            await Application.Current.MainPage.DisplayAlert(StringTable.Lookup(24809), StringTable.Lookup(24769), StringTable.Lookup(28515));
        }

        /// <summary>
        /// Shown when the URL's extension is .png but the content's extension is neither .pdf nor
        /// .epub.
        /// </summary>
        private async void ShowPngMismatchAlert()
        {
            await Application.Current.MainPage.DisplayAlert(StringTable.Lookup(28474), StringTable.Lookup(28424), StringTable.Lookup(28647));
        }

        /// <summary>
        /// Shown when the analytics record's LastPlayedAt is later than the current time.
        /// </summary>
        private async void ShowLastPlayedInFutureAlert()
        {
            await Application.Current.MainPage.DisplayAlert(StringTable.Lookup(28595), StringTable.Lookup(28545), StringTable.Lookup(28228));
        }

        /// <summary>
        /// Shown when ConsumedWatchTime exceeds the non-zero TotalWatchTimeinSeconds limit.
        /// </summary>
        private async void ShowWatchTimeUsedUpAlert()
        {
            await Application.Current.MainPage.DisplayAlert(StringTable.Lookup(24807), StringTable.Lookup(24764), StringTable.Lookup(27822));
        }

        /// <summary>
        /// Shown when consumed watch time passes the product-level watch-time credit.
        /// </summary>
        private async void ShowProductWatchTimeUsedUpAlert()
        {
            await Application.Current.MainPage.DisplayAlert(StringTable.Lookup(27811), StringTable.Lookup(26813), StringTable.Lookup(30553));
        }

        /// <summary>
        /// Show alert if a virtual environment is detected
        /// </summary>
        private async void ShowVirtualEnvironmentAlert()
        {
            // Shown by the first check in CheckActivationValidity.
            var alertTitle = Resources.Strings.AppStringResources.CommonError;
            var alertMessage = Resources.Strings.AppStringResources.RioAlert_VMActivation;
            await Application.Current.MainPage.DisplayAlert(alertTitle, alertMessage, Resources.Strings.AppStringResources.UIAlert_OkButton);
        }

        /// <summary>
        /// Show alert if the product is expired
        /// </summary>
        private async void ShowProductExpiredAlert()
        {
            // Shown when SelectedProduct.IsExpired is true.
            await Application.Current.MainPage.DisplayAlert(StringTable.Lookup(28345), StringTable.Lookup(28297), StringTable.Lookup(28311));
        }

        /// <summary>
        /// Show alert if the device key of the activation differs from this device
        /// </summary>
        private async void ShowDeviceKeyMismatchAlert()
        {
            // Shown by the first comparison of the product's DeviceKey with
            // AppConstants.DeviceKey.
            await Application.Current.MainPage.DisplayAlert(StringTable.Lookup(28166), StringTable.Lookup(28407), StringTable.Lookup(28324));
        }

        /// <summary>
        /// Show alert if multi-screen was detected without permission
        /// </summary>
        private async void ShowMultiScreenAlert()
        {
            // Shown only when the product does not allow a second screen and more than one screen
            // is active.
            var alertTitle = Resources.Strings.AppStringResources.CommonError;
            var alertMessage = Resources.Strings.AppStringResources.RioAlert_MultiScreenActivation;
            await Application.Current.MainPage.DisplayAlert(alertTitle, alertMessage, Resources.Strings.AppStringResources.UIAlert_OkButton);
        }

        /// <summary>
        /// Show an alert if serial key is not active
        /// </summary>
        private async void ShowKeyNotActiveAlert()
        {
            // Shown when the product's DeviceKey is null.
            var alertTitle = Resources.Strings.AppStringResources.UIAlert_Alert;
            var alertMessage = Resources.Strings.AppStringResources.UIAlert_KeyNotActive;
            await Application.Current.MainPage.DisplayAlert(alertTitle, alertMessage, Resources.Strings.AppStringResources.UIAlert_OkButton);
        }

        /// <summary>
        /// The four platform alerts share the same title and text. Each platform branch in
        /// CheckActivationValidity calls its own method.
        /// </summary>
        private async void ShowAndroidNotAllowedAlert()
        {
            var alertTitle = Resources.Strings.AppStringResources.CommonError;
            var alertMessage = Resources.Strings.AppStringResources.RioAlert_NotAllowed;
            await Application.Current.MainPage.DisplayAlert(alertTitle, alertMessage, Resources.Strings.AppStringResources.UIAlert_OkButton);
        }

        private async void ShowWindowsNotAllowedAlert()
        {
            var alertTitle = Resources.Strings.AppStringResources.CommonError;
            var alertMessage = Resources.Strings.AppStringResources.RioAlert_NotAllowed;
            await Application.Current.MainPage.DisplayAlert(alertTitle, alertMessage, Resources.Strings.AppStringResources.UIAlert_OkButton);
        }

        private async void ShowIosNotAllowedAlert()
        {
            var alertTitle = Resources.Strings.AppStringResources.CommonError;
            var alertMessage = Resources.Strings.AppStringResources.RioAlert_NotAllowed;
            await Application.Current.MainPage.DisplayAlert(alertTitle, alertMessage, Resources.Strings.AppStringResources.UIAlert_OkButton);
        }

        private async void ShowMacNotAllowedAlert()
        {
            var alertTitle = Resources.Strings.AppStringResources.CommonError;
            var alertMessage = Resources.Strings.AppStringResources.RioAlert_NotAllowed;
            await Application.Current.MainPage.DisplayAlert(alertTitle, alertMessage, Resources.Strings.AppStringResources.UIAlert_OkButton);
        }

        /// <summary>
        /// Checks the type of a downloaded file against the content before it is opened
        /// </summary>
        private async Task ShowFileOpenPrompt()
        {
            // Only a null URL is handled here. DownloadFile has already rejected null and empty
            // URLs before it calls this method.
            if (SelectedContent.DownloadUrl == null)
            {
                await MainThread.InvokeOnMainThreadAsync(ShowNoDownloadUrlAlert);
                return;
            }

            // Element 1 of GetFilePathAndName supplies the extension, and both extensions are
            // lower-cased before comparison. For example, a URL ending in .JPG gives .jpg; a
            // content extension of .PNG is accepted, while .pdf shows ShowJpgMismatchAlert. When
            // the types match, this method does nothing further.
            var availableFileArr = Utility.GetFilePathAndName(SelectedContent.DownloadUrl);
            var ext = Path.GetExtension(availableFileArr[1]).ToLower();
            if (SelectedContent.IsDownloadedfile)
            {
                if (ext == ".jpg")
                {
                    var contentExt = SelectedContent.Extension.ToLower();
                    if (contentExt != ".jpg" && contentExt != ".png")
                        await MainThread.InvokeOnMainThreadAsync(ShowJpgMismatchAlert);
                }
                else if (ext == ".png")
                {
                    var contentExt = SelectedContent.Extension.ToLower();
                    if (contentExt != ".pdf" && contentExt != ".epub")
                        await MainThread.InvokeOnMainThreadAsync(ShowPngMismatchAlert);
                }
            }
        }

        /// <summary>
        /// Pause download
        /// </summary>
        public async Task PauseDownload(RioContentDto contentDto)
        {
            try
            {
                // Handles both states. A running download is paused, cancelled and has its package
                // saved. If the content is already marked paused, its handler is removed from
                // Holder.DownloadList instead.
                var handler = GetDownloadHandler(contentDto);
                if (!contentDto.IsPaused && handler is not null)
                {
                    handler.GetDownloadService.Pause();
                    await handler.GetDownloadService.CancelTaskAsync();
                    // The package is saved in Holder.PackageList, where ResumeDownload looks it up
                    // by Id. Its SaveProgress becomes the content's DownloadPercentage. The
                    // handler stays in DownloadList until it is resumed or stopped.
                    Holder.PackageList.Add(handler.GetDownloadService.Package);
                    contentDto.DownloadPercentage = handler.GetDownloadService.Package.SaveProgress;
                    contentDto.DownloadStatus = Downloader.DownloadStatus.Paused.ToString();
                    contentDto.IsPaused = true;
                }
                else if (handler is not null)
                    Holder.DownloadList.Remove(handler);
            }
            catch (Exception ex)
            {
                async void ShowExceptionAlert() => await Application.Current.MainPage.DisplayAlert(Resources.Strings.AppStringResources.CommonError, ex.Message, Resources.Strings.AppStringResources.OkButton);
                await MainThread.InvokeOnMainThreadAsync(ShowExceptionAlert);
            }
        }

        /// <summary>
        /// Stop download
        /// </summary>
        public async Task StopDownload(RioContentDto contentDto)
        {
            // The handler is paused, cancelled and removed when present. The status and file
            // cleanup below run even when no handler exists.
            var ds = GetDownloadHandler(contentDto);
            if (ds is not null)
            {
                ds.GetDownloadService.Pause();
                await ds.GetDownloadService.CancelTaskAsync();
                Holder.DownloadList.Remove(ds);
            }
            contentDto.DownloadStatus = Resources.Strings.AppStringResources.Status_Stopping;
            // RemoveFile runs in a continuation after a 2000 ms delay, so Status_Stopping stays
            // shown for two seconds before RemoveFile clears DownloadStatus.
            await Task.Delay(2000).ContinueWith(task => { RemoveFile(contentDto); });
        }

        /// <summary>
        /// Removes the file from device after deletion
        /// </summary>
        /// <param name="content"></param>
        /// <returns></returns>
        public Task RemoveFile(RioContentDto content)
        {
            // The progress fields are reset before the delete is attempted, so the content shows
            // as not downloaded even if deleting fails. Errors from File.Exists or File.Delete are
            // swallowed.
            content.DownloadStatus = "";
            content.ProgressVisibility = false;
            content.DownloadPercentage = 0;
            content.IsDownloadedfile = false;
            // Uses the same element 0 path that CreateItemForDownload uses as FileName.
            var filePath = Utility.GetFilePathAndName(content.DownloadUrl)[0];
            try
            {
                if (File.Exists(filePath))
                    File.Delete(filePath);
            }
            catch (Exception) { }

            // All the work is synchronous, so an already completed task is returned.
            return Task.CompletedTask;
        }

        /// <summary>
        /// Resume a paused download
        /// </summary>
        public async Task ResumeDownload(RioContentDto contentDto, RioProductDto productDto)
        {
            // Each resume creates a fresh handler with a new DownloadItem. The old handler for the
            // content is replaced in DownloadList below.
            var handler = new DownloadHandler(contentDto.Id, productDto.Id);
            handler.DownloadItem = CreateItemForDownload(contentDto);

            DownloadPackage? package = null;
            // Finds the first saved package whose Id equals the content id, as recorded by
            // PauseDownload.
            if (Holder.PackageList.Where(p => p.Id.Equals(contentDto.Id)).Any())
            {
                package = Holder.PackageList.Where(p => p.Id.Equals(contentDto.Id)).First();
            }

            RefreshProgressVisibilityForDownload(contentDto);

            // Removes the first handler with this content id, so the new handler takes its place
            // in the list.
            if (Holder.DownloadList.Any(h => h.GetContentId == contentDto.Id))
                Holder.DownloadList.Remove(Holder.DownloadList.Find(h => h.GetContentId == contentDto.Id));

            Holder.DownloadList.Add(handler);

            // With a saved package, the transfer continues from it through DownloadFileTaskAsync,
            // which is not awaited. Without one, the new handler is dropped, the partial file is
            // deleted and DownloadFile starts a full download, which creates its own handler and
            // resets SelectedContent and SelectedProduct.
            if (package is not null)
                handler.GetDownloadService.DownloadFileTaskAsync(package, handler.GetCancellationToken.Token);
            else
            {
                Holder.DownloadList.Remove(handler);
                await RemoveFile(contentDto);
                await DownloadFile(contentDto, productDto);
            }
        }

        /// <summary>
        /// Gets the current download handler
        /// </summary>
        /// <returns>the handler of the last started download</returns>
        public DownloadHandler GetDownloadHandler()
        {
            // Returns the Handler property, which is null until DownloadFile assigns it.
            return Handler;
        }
        #region Private Methods
        /// <summary>
        /// Verifies if there is any valid activation for this content
        /// </summary>
        /// <returns></returns>
        private async Task<bool> CheckActivationValidity()
        {
            // Checks run in a fixed order: virtual environment, expiry, device key, screen count,
            // user, serial-key items, validity date, device key again, and allowed devices, then
            // usage. The first failure shows its alert on the main thread and returns false.
            if (await deviceCoordinatorService.IsRunningOnVirtualEnvironment())
            {
                await MainThread.InvokeOnMainThreadAsync(ShowVirtualEnvironmentAlert);
                return false;
            }
            else if (SelectedProduct.IsExpired)
            {
                await MainThread.InvokeOnMainThreadAsync(ShowProductExpiredAlert);
                return false;
            }
            else if (SelectedProduct.DeviceKey != AppConstants.DeviceKey) //other device activation
            {
                await MainThread.InvokeOnMainThreadAsync(ShowDeviceKeyMismatchAlert);
                return false;
            }
            else if (!SelectedProduct.SerialKeyAllowSecondScreen.Value)
            {
                int screens = await deviceCoordinatorService.GetActiveScreens();
                if (screens > 1)
                {
                    await MainThread.InvokeOnMainThreadAsync(ShowMultiScreenAlert);
                    return false;
                }
            }

            // The stored user id is converted with Convert.ToInt32, so a null stored string
            // becomes 0. A product whose UserId is null never equals the int, so that case always
            // shows ShowProductDetailsAlert.
            int? targetUserId = SelectedProduct.UserId;

            int userIdFromPref = Convert.ToInt32(await storageService.GetItem(AppConstants.STORAGE_KEY_USER));
            if (targetUserId != userIdFromPref)
            {
                await MainThread.InvokeOnMainThreadAsync(ShowProductDetailsAlert);
                return false;
            }

            // When SerialKeyAccessStatus is 2, the content id must appear in SerialKeyItems.
            // SelectedContent.Id.Value throws if the id is null.
            if (SelectedProduct.SerialKeyAccessStatus == 2 && !SelectedProduct.SerialKeyItems.Contains(SelectedContent.Id.Value))
            {
                await MainThread.InvokeOnMainThreadAsync(ShowContentIdAlert);
                return false;
            }

            var availableForDate = SelectedProduct.ValidTo;
            // The stored time is parsed with DateTimeOffset.Parse, so a missing or malformed value
            // throws. The exception passes up to the catch in DownloadFile, which shows its message,
            // and the file is not opened.
            if (availableForDate < DateTimeOffset.Parse(await storageService.GetItem(AppConstants.STORAGE_KEY_NTP_TIME)))
            {
                await MainThread.InvokeOnMainThreadAsync(ShowExpiryAlert);
                return false;
            }
            else if (SelectedProduct.DeviceKey is null)
            {
                await MainThread.InvokeOnMainThreadAsync(ShowKeyNotActiveAlert);
                return false;
            }
            else if (SelectedProduct.DeviceKey != AppConstants.DeviceKey)
            {
                await MainThread.InvokeOnMainThreadAsync(ShowOtherDeviceActivationAlert);
                return false;
            }

            // SerialKeyAllowedDevices is split on commas without trimming, so entries must match
            // exactly. For example, "Phone, Tablet" yields " Tablet", which does not equal
            // "Tablet".
            var availableFor = SelectedProduct.SerialKeyAllowedDevices.Split(',');
            // When the list contains the looked-up entry, all the platform checks below are
            // skipped.
            if (!availableFor.Contains(StringTable.Lookup(29138)))
            {
                // On Android the list must contain "Phone".
                if (DeviceInfo.Current.Platform == DevicePlatform.Android && !availableFor.Contains("Phone"))
                {
                    await MainThread.InvokeOnMainThreadAsync(ShowAndroidNotAllowedAlert);
                    return false;
                }
                // On WinUI, isLaptop comes from deviceCoordinatorService and is combined with the
                // "Laptop" and "Desktop" entries in the condition below.
                if (DeviceInfo.Current.Platform == DevicePlatform.WinUI)
                {
                    var isLaptop = await deviceCoordinatorService.IsRunningOnLaptop();
                    if ((!availableFor.Contains("Laptop") && !isLaptop) || !availableFor.Contains("Desktop"))
                    {
                        await MainThread.InvokeOnMainThreadAsync(ShowWindowsNotAllowedAlert);
                        return false;
                    }
                }
                // On iOS the list must contain "Tablet".
                if (DeviceInfo.Current.Platform == DevicePlatform.iOS && !availableFor.Contains("Tablet"))
                {
                    await MainThread.InvokeOnMainThreadAsync(ShowIosNotAllowedAlert);
                    return false;
                }
                // On Mac Catalyst or macOS the list must contain "Laptop".
                if ((DeviceInfo.Current.Platform == DevicePlatform.MacCatalyst || DeviceInfo.Current.Platform == DevicePlatform.macOS) && !availableFor.Contains("Laptop"))
                {
                    await MainThread.InvokeOnMainThreadAsync(ShowMacNotAllowedAlert);
                    return false;
                }
            }

            // Reached only when every check above passes, and the usage check then decides the
            // result.
            return await CheckContentUsageValidity();
        }

        /// <summary>
        /// Validates the opens and watch time balance of the activation for the selected content.
        /// </summary>
        private async Task<bool> CheckContentUsageValidity()
        {
            ContentValidationTrackingModel trackingModel;

            // Both records are fetched by content id, product id, stored user id and activation
            // id. The user id is read from storage again on each call.
            var analytics = await dataService.GetAnalytics21ById(Convert.ToInt32(SelectedContent.Id), SelectedContent.ProductId, Convert.ToInt32(await storageService.GetItem(AppConstants.STORAGE_KEY_USER)), SelectedProduct.Id);
            var details = await dataService.GetAnalyticsDetailsById(Convert.ToInt32(SelectedContent.Id), SelectedContent.ProductId, Convert.ToInt32(await storageService.GetItem(AppConstants.STORAGE_KEY_USER)), SelectedProduct.Id);

            // A missing details record is replaced in memory by one with zero opens and zero watch
            // time. This method does not save it.
            if (details == null)
            {
                details = new AnalyticsDetails21
                {
                    ContentId = Convert.ToInt32(SelectedContent.Id),
                    ProductId = SelectedContent.ProductId,
                    TenantId = Convert.ToInt32(SelectedProduct.TenantId),
                    ActivationId = SelectedProduct.Id,
                    UserId = Convert.ToInt32(await storageService.GetItem(AppConstants.STORAGE_KEY_USER)),
                    OpensDetails = 0,
                    WatchTimeInSecondsDetails = 0,
                    StartDateTimeDetails = DateTimeOffset.Now,
                    EndDateTimeDetails = DateTimeOffset.Now
                };
            }

            // With no analytics record, the content counts as first use. TotalWatchTimeinSeconds
            // is taken from the content and the method returns true without the balance and
            // watch-time checks below.
            if (analytics == null)
            {
                analytics = new Analytics21
                {
                    ContentId = SelectedContent.Id.Value,
                    ProductId = SelectedContent.ProductId,
                    TenantId = SelectedProduct.TenantId.Value,
                    ActivationId = SelectedProduct.Id,
                    LastPlayedAt = DateTimeOffset.Now,
                    UserId = Convert.ToInt32(await storageService.GetItem(AppConstants.STORAGE_KEY_USER)),
                    ConsumedOpens = 0,
                    ConsumedWatchTime = 0,
                    AdditionalOpens = 0,
                    AdditionalWatchTime = 0
                };
                TotalWatchTimeinSeconds = SelectedContent.TotalWatchTimeInSeconds;
                var debit = await dataService.WatchTimeInSecondsDebitForProductByActivationId(SelectedProduct.Id);
                trackingModel = new ContentValidationTrackingModel(SelectedProduct.SerialKeyOpens.Value, analytics.AdditionalOpens, analytics.ConsumedOpens, details.OpensDetails, SelectedProduct.SerialKeyWatchTime.Value, analytics.AdditionalWatchTime, SelectedContent.DurationInSeconds, analytics.ConsumedWatchTime, details.WatchTimeInSecondsDetails, Convert.ToInt32(SelectedProduct.SerialKeyTotalAllowedDuration), debit, Convert.ToInt32(SelectedProduct.SerialKeyEWatchTimeType));
                return true;
            }

            // The record's ActivationId is overwritten with the current product id.
            analytics.ActivationId = SelectedProduct.Id;
            ProductTotalAllowedDuration = Convert.ToInt32(SelectedProduct.SerialKeyTotalAllowedDuration) * 3600;
            var watchTimeDebit = await dataService.WatchTimeInSecondsDebitForProductByActivationId(SelectedProduct.Id);
            trackingModel = new ContentValidationTrackingModel(Convert.ToInt32(SelectedProduct.SerialKeyOpens), analytics.AdditionalOpens, analytics.ConsumedOpens, details.OpensDetails, Convert.ToInt32(SelectedProduct.SerialKeyWatchTime), analytics.AdditionalWatchTime, SelectedContent.DurationInSeconds, analytics.ConsumedWatchTime, details.WatchTimeInSecondsDetails, Convert.ToInt32(SelectedProduct.SerialKeyTotalAllowedDuration), watchTimeDebit, Convert.ToInt32(SelectedProduct.SerialKeyEWatchTimeType));

            // The allowed multiple is SerialKeyWatchTime plus AdditionalWatchTime when the extra
            // is positive. For example, with a multiple of 3, an extra of 2 and a duration of 600
            // s, the limit is 5 × 600 = 3000 s; without the extra it is 1800 s. The int cast
            // truncates any fraction.
            float watchTime = analytics.AdditionalWatchTime > 0
                ? SelectedProduct.SerialKeyWatchTime.Value + analytics.AdditionalWatchTime
                : Convert.ToInt32(SelectedProduct.SerialKeyWatchTime);
            TotalWatchTimeinSeconds = (int)(SelectedContent.DurationInSeconds * watchTime);

            // A last-played time in the future blocks opening.
            if (analytics.LastPlayedAt > DateTimeOffset.Now)
            {
                await MainThread.InvokeOnMainThreadAsync(ShowLastPlayedInFutureAlert);
                return false;
            }

            // The opens balance and the alert title and message all come from trackingModel. A
            // balance of zero or less blocks opening.
            if (trackingModel.OpensBalanceTotal <= 0)
            {
                async void ShowOpensBalanceAlert() => await Application.Current.MainPage.DisplayAlert(trackingModel.OpensBalanceTotalTitle, trackingModel.OpensBalanceTotalMessage, StringTable.Lookup(27649));
                await MainThread.InvokeOnMainThreadAsync(ShowOpensBalanceAlert);
                return false;
            }

            // For extensions that match one of the four looked-up strings, only LastPlayedAt is
            // updated. For any other extension, OpensDetails is also incremented on the in-memory
            // record.
            if (SelectedContent.Extension == StringTable.Lookup(27803) || SelectedContent.Extension == StringTable.Lookup(27806) || SelectedContent.Extension == StringTable.Lookup(27797) || SelectedContent.Extension == StringTable.Lookup(27496))
            {
                analytics.LastPlayedAt = DateTimeOffset.Now;
            }
            else
            {
                details.OpensDetails++;
                analytics.LastPlayedAt = DateTimeOffset.Now;
            }

            // A limit of 0 turns this check off. For example, with a 3000 s limit, 3001 s consumed
            // is blocked, while exactly 3000 s passes.
            if (analytics.ConsumedWatchTime > TotalWatchTimeinSeconds && TotalWatchTimeinSeconds != 0)
            {
                await MainThread.InvokeOnMainThreadAsync(ShowWatchTimeUsedUpAlert);
                return false;
            }

            // The product-level check applies only when the hour credit is positive. Consumed
            // seconds are then compared with the seconds credit.
            if (trackingModel.WatchTimeInHoursCreditForProduct > 0 && analytics.ConsumedWatchTime > trackingModel.WatchTimeInSecondsCreditForProduct)
            {
                await MainThread.InvokeOnMainThreadAsync(ShowProductWatchTimeUsedUpAlert);
                return false;
            }

            // Every usage check passed, so the content may be opened.
            return true;
        }
        #endregion
    }
}
