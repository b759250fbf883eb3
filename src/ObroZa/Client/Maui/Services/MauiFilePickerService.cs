/*
 * Lets the user choose files or a folder through the MAUI pickers and returns the chosen paths as
 * FileDto objects. Each picker call builds a table of allowed types keyed by platform, because
 * each platform names file types in its own way. It then copies the FullPath of every pick into a
 * DTO. The folder method reuses GetFolderAsync and then scans the disk itself for a fixed set of
 * extensions. The picking methods return an empty result when the user cancels and null when an
 * exception is thrown, so callers must tell the two apart.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using App.VideoPlayback;
using CommunityToolkit.Maui.Storage;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Storage;
using ObroZa.Client.Core.Services.Contracts;
using ObroZa.Shared.Dtos.Files;

namespace ObroZa.Client.Maui.Services;

public class MauiFilePickerService : IFilePickerService
{
    /// <summary>
    /// Returns a FileDto with no FilePath set when the user cancels, and null if building the
    /// options or picking throws.
    /// </summary>
    public async Task<FileDto> GetFileAsync(string title = "Please select a rio file", string filter = "")
    {
        var file = new FileDto();

        try
        {
            Dictionary<DevicePlatform, IEnumerable<string>> fileTypes;
            // The filter value chooses between two type tables: a match gets the rio-oriented set,
            // and any other value gets the second set.
            if (filter == StringTable.Lookup(27503))
            {
                fileTypes = new Dictionary<DevicePlatform, IEnumerable<string>> {
                    { DevicePlatform.WinUI, new[] { ".rio" } },
                    { DevicePlatform.iOS, new[] { StringTable.Lookup(27466) } },
                    { DevicePlatform.MacCatalyst, new[] { StringTable.Lookup(27466) } },
                    { DevicePlatform.Tizen, new[] { ".rio" } },
                    { DevicePlatform.Android, new[] { ".rio"}}
                };
            }
            else
            {
                fileTypes = new Dictionary<DevicePlatform, IEnumerable<string>> {
                    { DevicePlatform.iOS, new[] { StringTable.Lookup(27432) } },
                    { DevicePlatform.Tizen, new[] { StringTable.Lookup(27428) } },
                    { DevicePlatform.MacCatalyst, new[] { StringTable.Lookup(27448), StringTable.Lookup(27455), StringTable.Lookup(27442) } },
                    { DevicePlatform.Android, new[] { StringTable.Lookup(27446), StringTable.Lookup(27409), StringTable.Lookup(27617), StringTable.Lookup(27632) } },
                    { DevicePlatform.WinUI, new[] { StringTable.Lookup(27587), StringTable.Lookup(27609) } }
                };
            }

            // FilePickerFileType uses the entry for the running platform, so each supported
            // platform needs its own key.
            var customFileType = new FilePickerFileType(fileTypes);
            var options = new PickOptions
            {
                PickerTitle = title,
                FileTypes = customFileType,
            };

            // PickAsync yields null when the dialog is dismissed without a choice.
            var result = await FilePicker.Default.PickAsync(options);
            if (result != null)
            {
                file.FilePath = result.FullPath;
                return file;
            }
            return file;
        }
        catch (Exception ex)
        {
        }
        return null;
    }

    /// <summary>
    /// Works like GetFileAsync but for several files: an empty list on cancel, null on exception.
    /// </summary>
    public async Task<List<FileDto>> GetFilesAsync()
    {
        var files = new List<FileDto>();

        try
        {
            // Unlike the single-file picker, WinUI also accepts .rioappx here.
            var customFileType = new FilePickerFileType(
                new Dictionary<DevicePlatform, IEnumerable<string>>
                {
                    { DevicePlatform.iOS, new[] { ".rio" } },
                    { DevicePlatform.Tizen, new[] { ".rio" } },
                    { DevicePlatform.Android, new[] { ".rio" } },
                    { DevicePlatform.WinUI, new[] { ".rio", ".rioappx" } },
                    { DevicePlatform.MacCatalyst, new[] { StringTable.Lookup(29719), StringTable.Lookup(29930) } }
                });
            var options = new PickOptions
            {
                PickerTitle = "Please select one or multiple rio files",
                FileTypes = customFileType,
            };

            var results = await FilePicker.Default.PickMultipleAsync(options);
            if (results != null)
            {
                foreach (var result in results)
                {
                    files.Add(new FileDto { FilePath = result.FullPath });
                }

                return files;
            }
            return files;
        }
        catch (Exception ex)
        {
        }

        return null;
    }

    /// <summary>
    /// Returns an empty list when no folder is chosen, and null if picking or scanning throws.
    /// </summary>
    public async Task<List<FileDto>> GetFilesFromFolderAsync(bool Recursive = true, int MaxFiles = 9999)
    {
        var files = new List<FileDto>();

        try
        {
            // GetFolderAsync returns an empty string when the folder picker does not succeed, and
            // this check turns that into an empty result.
            var folder = await GetFolderAsync();
            if (!string.IsNullOrEmpty(folder))
            {
                var allowedExtensions = new[] { "*.rio", "*.csv", "*.pdf", "*.rar", "*.png", "*.jpg", "*.jpeg", "*.webp" };

                var dirInfo = new System.IO.DirectoryInfo(folder);

                List<System.IO.FileInfo> results = new List<System.IO.FileInfo>();

                // A non-recursive scan reads only the chosen folder.
                System.IO.SearchOption searchOption = Recursive == false ? System.IO.SearchOption.TopDirectoryOnly : System.IO.SearchOption.AllDirectories;

                // Each pattern gets its own scan, so results are grouped by extension in array
                // order rather than by folder or name.
                foreach (var extension in allowedExtensions)
                {
                    results.AddRange(dirInfo.GetFiles(extension, searchOption));
                }

                // Because of that grouping, the cap keeps earlier extensions first. For example,
                // with MaxFiles 3 and a folder holding two .rio and five .png files, both .rio
                // files and one .png are returned.
                foreach (var file in results.Take(MaxFiles))
                {
                    files.Add(new FileDto { FilePath = file.FullName });
                }

                return files;
            }
            return files;
        }
        catch (Exception ex)
        {
        }


        return null;
    }

    public async Task<string> GetFolderAsync()
    {
        var result = await CommunityToolkit.Maui.Storage.FolderPicker.Default.PickAsync();
        // Path is read only after a successful pick; otherwise the method returns an empty string.
        if (result.IsSuccessful)
            return result.Folder.Path;

        return "";
    }

    /// <summary>
    /// Hands an existing file to the system's default app. A missing path does nothing, and any
    /// launch exception is caught, so the caller gets no signal in either case.
    /// </summary>
    public async Task OpenLocalPdf(string filePath)
    {
        try
        {
            if (System.IO.File.Exists(filePath))
            {
                await Launcher.OpenAsync(new OpenFileRequest
                {
                    File = new ReadOnlyFile(filePath)
                });
            }
        }
        catch (Exception ex)
        {

        }
    }
}
