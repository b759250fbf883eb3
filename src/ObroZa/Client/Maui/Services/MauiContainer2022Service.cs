/*
 * Wraps a CBFSVault vault file that holds protected content and its metadata. Open builds a
 * long-lived Cbvault in the cbvault field, reads the vault's root data, decrypts it with BCCrypt
 * into the vault password, and sets that password once the vault accepts it. The metadata
 * properties, OpenFile, OpenFileEx, CreateFileEx, DeleteFile and GetProduct all act on that same
 * instance, so Open must have run first. GetContentInfo and GetJsonInfo each open their own
 * short-lived vault and dispose it, leaving the field alone. GetStream replaces the field and
 * returns a stream bound to the new vault, and Close and the finalizer close whatever vault the
 * field holds.
 */
using callback.CBFSVault;
using ObroZa.Client.Core.Services.Contracts;
using ObroZa.Client.Maui.Utils;
using ObroZa.Shared.Dtos;
using System;
using System.ComponentModel;
using System.Data;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ObroZa.Client.Maui.Services
{
    public class MauiContainer2022Service : IContainerService
    {
        /// <summary>
        /// Open modes and the encryption code passed to Cbvault: OpenModeCreate is used only by
        /// CreateFileEx, and every other vault or file open uses OpenModeOpenExisting.
        /// </summary>
        private const int OpenModeCreate = 0;
        private const int OpenModeOpenExisting = 2;
        private const int EncryptionAes256 = 2;

        /// <summary>
        /// Shared vault set by Open and GetStream and null until then, so Active, the tag
        /// properties, OpenFile, OpenFileEx, DeleteFile and FileExists throw NullReferenceException
        /// if called before either; only Close and the finalizer check for null.
        /// </summary>
        private Cbvault cbvault;

        public bool Active
        {
            get
            {
                return cbvault.Active;
            }
        }

        /// <summary>
        /// Each tag property reads the "ContentXML" file's tag on every call, with no caching, so
        /// the vault must still be open and its password set.
        /// </summary>
        public long contentid
        {
            get
            {
                return cbvault.GetFileTagAsNumber("ContentXML", "0.ContentId");
            }
        }

        public string contentname
        {
            get
            {
                return cbvault.GetFileTagAsString("ContentXML", "0.ContentName");
            }
        }

        public string contenttitle
        {
            get
            {
                return cbvault.GetFileTagAsString("ContentXML", "0.ContentTitle");
            }
        }

        public long sortorder
        {
            get
            {
                return cbvault.GetFileTagAsNumber("ContentXML", "0.Sortorder");
            }
        }

        public long contentkey
        {
            get
            {
                return cbvault.GetFileTagAsNumber("ContentXML", "0.ContentKey");
            }
        }

        public long contenttype
        {
            get
            {
                return cbvault.GetFileTagAsNumber("ContentXML", "0.ContentType");
            }
        }

        public string filename
        {
            get
            {
                return cbvault.GetFileTagAsString("ContentXML", "0.Filename");
            }
        }

        public long contentsize
        {
            get
            {
                return cbvault.GetFileTagAsNumber("ContentXML", "0.ContentSize");
            }
        }

        public string extension
        {
            get
            {
                return cbvault.GetFileTagAsString("ContentXML", "0.ContentExtension");
            }
        }

        public string imageurl
        {
            get
            {
                return cbvault.GetFileTagAsString("ContentXML", "0.ImageURL");
            }
        }

        public long durationinseconds
        {
            get
            {
                return cbvault.GetFileTagAsNumber("ContentXML", "0.DurationInSeconds");
            }
        }

        public string mimetype
        {
            get
            {
                return cbvault.GetFileTagAsString("ContentXML", "0.MimeType");
            }
        }

        public string displayname
        {
            get
            {
                return cbvault.GetFileTagAsString("ContentXML", "0.DisplayName");
            }
        }

        public long publisherid
        {
            get
            {
                return cbvault.GetFileTagAsNumber("ContentXML", "0.PublisherId");
            }
        }

        public string publishername
        {
            get
            {
                return cbvault.GetFileTagAsString("ContentXML", "0.PublisherName");
            }
        }

        public string publisheremail
        {
            get
            {
                return cbvault.GetFileTagAsString("ContentXML", "0.PublisherEmail");
            }
        }

        public bool allowedsecondscreen
        {
            get
            {
                return cbvault.GetFileTagAsBoolean("ContentXML", "0.AllowedSecondScreen");
            }
        }

        public DateTimeOffset encryptiondate
        {
            get
            {
                return cbvault.GetFileTagAsDateTime("ContentXML", "0.EncryptionDate");
            }
        }

        public long contentlength
        {
            get
            {
                return cbvault.GetFileTagAsNumber("ContentXML", "0.ContentLength");
            }
        }

        public long productid
        {
            get
            {
                return cbvault.GetFileTagAsNumber("ContentXML", "0.ProductId");
            }
        }

        public long productcode
        {
            get
            {
                return cbvault.GetFileTagAsNumber("ContentXML", "0.ProductCode");
            }
        }

        public string productname
        {
            get
            {
                return cbvault.GetFileTagAsString("ContentXML", "0.ProductName");
            }
        }

        public string contactname
        {
            get
            {
                return cbvault.GetFileTagAsString("ContentXML", "0.ContactName");
            }
        }

        public string contactmobile
        {
            get
            {
                return cbvault.GetFileTagAsString("ContentXML", "0.ContactMobile");
            }
        }

        public string contactemail
        {
            get
            {
                return cbvault.GetFileTagAsString("ContentXML", "0.ContactEmail");
            }
        }

        public long eopens
        {
            get
            {
                return cbvault.GetFileTagAsNumber("ContentXML", "0.EOpens");
            }
        }

        public long ewatchtime
        {
            get
            {
                return cbvault.GetFileTagAsNumber("ContentXML", "0.EWatchtime");
            }
        }

        public long evalidity
        {
            get
            {
                return cbvault.GetFileTagAsNumber("ContentXML", "0.EValidity");
            }
        }

        public long opens
        {
            get
            {
                return cbvault.GetFileTagAsNumber("ContentXML", "0.Opens");
            }
        }

        /// <summary>
        /// Read as a string tag, unlike the numeric ewatchtime and the other counters around it.
        /// </summary>
        public string watchtime
        {
            get
            {
                return cbvault.GetFileTagAsString("ContentXML", "0.Watchtime");
            }
        }

        public long validity
        {
            get
            {
                return cbvault.GetFileTagAsNumber("ContentXML", "0.Validity");
            }
        }

        public long validityindays
        {
            get
            {
                return cbvault.GetFileTagAsNumber("ContentXML", "0.ValidityInDays");
            }
        }

        public long tenantid
        {
            get
            {
                return cbvault.GetFileTagAsNumber("ContentXML", "0.TenantId");
            }
        }

        public long revision
        {
            get
            {
                // The only property that checks the tag exists first, returning 0 when the vault
                // has no revision tag instead of asking the library for a missing tag.
                return cbvault.FileTagExists("ContentXML", 0, "0.Revision") ?
                    cbvault.GetFileTagAsNumber("ContentXML", "0.Revision") : 0;
            }
        }

        /// <summary>
        /// Does nothing and stores nothing; Open, OpenFile and OpenFileEx each compare the key
        /// argument they receive.
        /// </summary>
        public void Init(string key)
        {
        }

        public void Open(string filePath, string key, bool readOnly = false)
        {
            try
            {
                // A non-matching key returns silently without opening anything, so cbvault keeps
                // its previous value, which may be null.
                if (key != "ekasekfjgballflkajKJAJ5634fsadflksajewr")
                {
                    return;
                }

                // Separator, encryption and read-only mode are set before OpenVault because they
                // apply when the vault is opened.
                cbvault = new Cbvault
                {
                    RuntimeLicense = AppConstants.RuntimeLicense22,
                    VaultFile = filePath,
                    PathSeparator = '\\',
                    UseAccessTime = false,
                    ReadOnly = readOnly,
                    VaultEncryption = EncryptionAes256,
                };
                cbvault.OpenVault(OpenModeOpenExisting, 0);
                string password = string.Empty;

                // The whole root-data stream is read in one call into a buffer of its length,
                // decoded as UTF-8, and decrypted by BCCrypt into the vault password.
                using (var s = cbvault.OpenRootData())
                {
                    var bytes = new byte[s.Length];
                    s.Read(bytes, 0, (int)s.Length);
                    var rootData = Encoding.UTF8.GetString(bytes);
                    var bcCrypt = new BCCrypt();
                    password = bcCrypt.AESDecryption(rootData, "1234567890101112", false);
                }
                // If the decrypted password is rejected, no exception is raised: the vault stays
                // open without a password and Open returns normally.
                if (cbvault.CheckVaultPassword(password))
                {
                    cbvault.VaultPassword = password;
                }
            }
            catch (Exception)
            {
                // Any failure closes the shared vault if it became active, then rethrows the
                // original exception to the caller.
                Close();
                throw;
            }
        }

        public Stream OpenFile(string fileName, string key, string password = "")
        {
            // A non-matching key yields an empty MemoryStream rather than an exception, so callers
            // read zero bytes instead of failing.
            if (key != "fkfkkgkfejksafgkKMAADffffkla129mk101kka")
            {
                return new MemoryStream();
            }

            // No password is passed unless the caller supplies one, so the read depends on the
            // vault password Open set.
            return cbvault.OpenFile(fileName, OpenModeOpenExisting, true, false, password);
        }

        public Stream OpenFileEx(string fileName, string key)
        {
            // Same key rule as OpenFile: a mismatch returns an empty stream.
            if (key != "fkfkkgkfejksafgkKMAADffffkla129mk101kka")
            {
                return new MemoryStream();
            }

            return cbvault.OpenFileEx(
                fileName,
                OpenModeOpenExisting,
                true,
                false,
                false,
                true,
                0,
                String.Empty,
                0, 0, 0);
        }

        public Stream CreateFileEx(string fileName)
        {
            // Unlike the reading methods, it takes no key and opens in create mode on the shared
            // vault.
            return cbvault.OpenFileEx(
                fileName, OpenModeCreate,
                false,
                true,
                true,
                true,
                0,
                String.Empty,
                0, 0, 0);
        }

        public bool FileExists(string fileName)
        {
            // Active is checked first so a closed vault returns false instead of being queried.
            return cbvault.Active && cbvault.FileExists(fileName);
        }

        public RioContentInfoDto GetContentInfo(string filePath, string fileName)
        {
            // Only this one file name is handled; any other name returns null before a vault is
            // touched.
            if (fileName != @"platform.txt")
            {
                return null;
            }

            var output = new RioContentInfoDto();
            // A local vault shadows the field, so this method never changes or closes the shared
            // vault.
            using (var cbvault = new Cbvault())
            {
                cbvault.RuntimeLicense = AppConstants.RuntimeLicense22;
                cbvault.VaultFile = filePath;
                cbvault.UseAccessTime = false;
                cbvault.VaultEncryption = EncryptionAes256;
                cbvault.OpenVault(OpenModeOpenExisting, 0);

                string password;
                using (var s = cbvault.OpenRootData())
                {
                    var bytes = new byte[s.Length];
                    s.Read(bytes, 0, (int)s.Length);
                    var rootData = Encoding.UTF8.GetString(bytes);
                    var bcCrypt = new BCCrypt();
                    password = bcCrypt.AESDecryption(rootData, "1234567890101112", false);
                    s.Close();
                }
                // A rejected password or inactive vault returns the new DTO with default fields
                // and IsCorrupted false.
                if (cbvault.CheckVaultPassword(password))
                {
                    cbvault.VaultPassword = password;
                    if (cbvault.Active)
                    {
                        // A corrupted vault only sets the flag; no tags are read from it.
                        if (cbvault.IsCorrupted )
                        {
                            output.IsCorrupted = true;
                        }
                        else
                        {
                            output.ContentExtension = cbvault.GetFileTagAsString("ContentXML", "0.ContentExtension");
                            // Convert.ToInt32 throws OverflowException for tag values outside the
                            // int range, while DurationInSeconds keeps the full long value.
                            output.ContentId = Convert.ToInt32(cbvault.GetFileTagAsNumber("ContentXML", "0.ContentId"));
                            output.ContentKey = Convert.ToInt32(cbvault.GetFileTagAsNumber("ContentXML", "0.ContentKey"));
                            output.DurationInSeconds = cbvault.GetFileTagAsNumber("ContentXML", "0.DurationInSeconds");
                            output.ProductId = Convert.ToInt32(cbvault.GetFileTagAsNumber("ContentXML", "0.ProductId"));
                            output.ProductCode = Convert.ToInt32(cbvault.GetFileTagAsNumber("ContentXML", "0.ProductCode"));
                            output.ProductName = cbvault.GetFileTagAsString("ContentXML", "0.ProductName");
                        }
                        cbvault.CloseVault();
                    }
                }
            }
            return output;
        }

        /// <summary>
        /// Opens its own vault, reads "s3.json" with the decrypted password and returns its
        /// deserialized contents; if the password is rejected or the vault is inactive, an empty
        /// DTO is returned.
        /// </summary>
        public s3jsonDto GetJsonInfo(string filePath)
        {
            var output = new s3jsonDto();
            using (var cbvault = new Cbvault())
            {
                cbvault.RuntimeLicense = AppConstants.RuntimeLicense22;
                cbvault.VaultFile = filePath;
                cbvault.PathSeparator = '\\';
                cbvault.UseAccessTime = false;
                cbvault.VaultEncryption = EncryptionAes256;
                cbvault.OpenVault(OpenModeOpenExisting, 0);

                string password = string.Empty;
                using (var s = cbvault.OpenRootData())
                {
                    var bytes = new byte[s.Length];
                    s.Read(bytes, 0, (int)s.Length);
                    var rootData = Encoding.UTF8.GetString(bytes);
                    var bcCrypt = new BCCrypt();
                    password = bcCrypt.AESDecryption(rootData, "1234567890101112", false);
                    s.Close();
                }
                if (cbvault.CheckVaultPassword(password))
                {
                    cbvault.VaultPassword = password;
                    if (cbvault.Active)
                    {
                        using Stream mstream = cbvault.OpenFileEx("s3.json", OpenModeOpenExisting, true, false, true, true, 0, password, 0, 0, 0);
                        // JsonSerializer.Deserialize returns null for a JSON null document, which
                        // then replaces the empty DTO created above.
                        output = JsonSerializer.Deserialize<s3jsonDto>(mstream);
                        cbvault.CloseVault();
                    }
                }
            }
            return output;
        }

        public Stream? GetStream(string filePath, string fileName)
        {
            // Only this one file name is served; any other name returns null and leaves cbvault
            // unchanged.
            if (fileName != "0ekFHk763sjob.txt")
            {
                return null;
            }

            // The field is overwritten here, and any vault it held before is not closed by this
            // method.
            cbvault = new Cbvault();
            cbvault.RuntimeLicense = AppConstants.RuntimeLicense22;
            cbvault.VaultFile = filePath;
            cbvault.UseAccessTime = false;
            cbvault.VaultEncryption = EncryptionAes256;
            Stream? s3 = null;
            try
            {
                cbvault.OpenVault(OpenModeOpenExisting, 0);
                string password = string.Empty;
                string point = string.Empty;
                string key = string.Empty;
                RioProductDto? product = null;
                using (var s = cbvault.OpenRootData())
                {
                    var bytes = new byte[s.Length];
                    s.Read(bytes, 0, (int)s.Length);
                    var rootData = Encoding.UTF8.GetString(bytes);
                    var bcCrypt = new BCCrypt();
                    password = bcCrypt.AESDecryption(rootData, "1234567890101112", false);
                    s.Close();
                }
                // If the password is rejected, nothing below runs and s3 stays null.
                if (cbvault.CheckVaultPassword(password))
                {
                    cbvault.VaultPassword = password;
                    if (cbvault.Active)
                    {
                        // The name of the file to stream is read from a tag rather than passed in
                        // by the caller.
                        point = cbvault.GetFileTagAsString("s4.xml", "s3Pointer");
                        key = cbvault.GetFileTagAsString("s4.xml", "0x300001");
                    }
                    using var s = cbvault.OpenFileEx("setting.json", OpenModeOpenExisting, true, false, true, true, 0, password, 0, 0, 0);
                    product = JsonSerializer.Deserialize<RioProductDto>(s);
                    // The returned stream reads from the vault now held in the field, so a later
                    // Close, Open or GetStream affects it.
                    s3 = cbvault.OpenFileEx(point, OpenModeOpenExisting, true, false, true, true, 0, password, 0, 0, 0);
                }
            }
            catch 
            {
                // On any exception the vault is closed and disposed and null is returned, because
                // s3 is only assigned by the last step of the try.
                cbvault.CloseVault();
                cbvault.Dispose();
            }

            return s3;
        }

        /// <summary>
        /// The force argument is not used; the field keeps its reference, so properties still reach
        /// the closed vault.
        /// </summary>
        public void Close(bool force = false)
        {
            if (cbvault != null)
            {
                if (cbvault.Active)
                {
                    cbvault.CloseVault();
                }
            }
        }

        public void DeleteFile(string fileName)
        {
            // Acts on the shared vault with no key or Active check.
            cbvault.DeleteFile(fileName);
        }

        public RioProductDto GetProduct()
        {
            RioProductDto product;
            // Passes the key OpenFileEx expects, so a real stream is returned rather than the
            // empty fallback, provided the vault is open.
            Stream s = OpenFileEx("2410DEKfl0EKMl.json", "fkfkkgkfejksafgkKMAADffffkla129mk101kka");

            using (s)
            {
                // Deserialize may return null, and that null is returned unchanged.
                product = JsonSerializer.Deserialize<RioProductDto>(s);
                s.Close();
            }

            return product;
        }

        public int GetLibVer()
        {
            // A fixed value for this vault library version; SetLibVer below ignores its argument.
            return 2022;
        }

        public void SetLibVer(int libVer)
        {
        }

        /// <summary>
        /// Closes the vault if it is still active but does not dispose the Cbvault object.
        /// </summary>
        ~MauiContainer2022Service()
        {
            if (cbvault != null)
            {
                if (cbvault.Active)
                {
                    cbvault.CloseVault();
                }
            }
        }
    }
}
