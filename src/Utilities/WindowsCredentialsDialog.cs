using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace O365Comm.Utilities
{
    /// <summary>
    /// Implementation of the Windows Credentials dialog ala WinINET InternetShowSecurityInfoByURL
    /// Because Microsoft never gave us access to this functionality (or InternetShowSecurityInfoByURL),
    /// but it's really needed for any app that must authenticate against an onprem farm.
    /// </summary>
    public class WindowsCredentialsDialog
    {
        /// <summary>
        /// Target URI of the Windows credentials
        /// </summary>
        public Uri Target { get; private set; }

        /// <summary>
        /// Name of the Windows credentials to get/set
        /// </summary>
        public string Name { get; private set; }

        /// <summary>
        /// Password of the Windows credentials to get/set
        /// </summary>
        public string Password { get; private set; }

        /// <summary>
        /// Domain of the Windows credentials to get/set
        /// </summary>
        public string Domain { get; private set; }

        /// <summary>
        /// Did UI user want the creds saved?
        /// </summary>
        public bool SaveChecked { get; private set; }

        /// <summary>
        /// Should the user be given the option to save their credentials?
        /// </summary>
        public bool SaveDisplayed { get; set; } = true;

        /// <summary>
        /// Construct a new WindowsCredentialsDialog.
        /// </summary>
        /// <param name="target">The name of the target, such as a URI</param>
        public WindowsCredentialsDialog(Uri target)
        {
            Target = target;
        }

        /// <summary>
        /// Show the dialog
        /// </summary>
        /// <param name="authenticationType">Comma separated list of requested security packages</param>
        /// <param name="owner">Optional owner Win32 window of this dialog</param>
        /// <param name="caption">Optional dialog title</param>
        /// <returns>WinForms.DialogResult</returns>
        public DialogResult Show(string authenticationType, IWin32Window owner = null, string caption = null)
        {
            // Abort is returned when the prompt fails for any reason other than cancel, or an
            // exception occurs.
            var result = DialogResult.Abort;
            var outCredBuffer = IntPtr.Zero;
            var inCredBuffer = IntPtr.Zero;

            try
            {
                var info = GetCredUiInfo(owner, caption);
                var flags = GetPromptForCredentialsFlags();
                // Only the first matching package is used; null or empty authenticationType falls
                // back to the first package the system lists.
                var packageName = GetPackageNames(authenticationType?.Split(',')).FirstOrDefault() ?? string.Empty;
                // The same key is used by ReadStoredCredential and SaveCredential, so the prompt,
                // read and save all refer to one entry.
                var credentialsKey = General.CreateUriKey(Target);
                int saveChecked = 0;

                // This is optional prepopulation of the dialog
                if (!string.IsNullOrEmpty(Name) && WinApi.SspiEncodeStringsAsAuthIdentity(Name, Domain, Password, out inCredBuffer) != 0 && inCredBuffer != IntPtr.Zero)
                {
                    // Encoding failed, so the buffer is treated as absent and the dialog opens
                    // empty.
                    inCredBuffer = IntPtr.Zero;
                }

                uint promptStatus = WinApi.SspiPromptForCredentials(credentialsKey, ref info, 0, packageName, inCredBuffer, out outCredBuffer, ref saveChecked, flags);

                if (promptStatus == WinApi.CredUnPackErrors.ERROR_SUCCESS)
                {
                    // Get the outbuffer fields
                    IntPtr userNamePtr = IntPtr.Zero;
                    IntPtr domainPtr = IntPtr.Zero;
                    IntPtr passwordPtr = IntPtr.Zero;

                    // The strings come from the buffer returned by the prompt; nonzero status
                    // leaves the result as Abort.
                    if (WinApi.SspiEncodeAuthIdentityAsStrings(outCredBuffer, out userNamePtr, out domainPtr, out passwordPtr) == 0)
                    {
                        Name = Marshal.PtrToStringUni(userNamePtr);
                        Domain = Marshal.PtrToStringUni(domainPtr);
                        Password = Marshal.PtrToStringUni(passwordPtr);
                        // The checkbox value is reported to the caller only; storing the
                        // credentials is left to SaveCredential.
                        SaveChecked = (saveChecked == 1);

                        result = DialogResult.OK;
                    }
                }
                else if (promptStatus == WinApi.CredUnPackErrors.ERROR_CANCELLED)
                {
                    result = DialogResult.Cancel;
                }
            }
            catch (Exception e)
            {
                Logger.LogException(Target, e);
            }

            // Both native buffers are released after the try block so they are freed on success,
            // failure and exception alike.
            if (outCredBuffer != IntPtr.Zero)
            {
                WinApi.SspiFreeAuthIdentity(outCredBuffer);
            }

            if (inCredBuffer != IntPtr.Zero)
            {
                WinApi.SspiFreeAuthIdentity(inCredBuffer);
            }

            return result;
        }

        /// <summary>
        /// Read credentials from the Windows Credential store for Target
        /// Populates Name, Password, and optionally Domain, if a match is found
        /// </summary>
        /// <returns>True if credentials are found, false otherwise</returns>
        public bool ReadStoredCredential()
        {
            bool found = false;

            try
            {
                IntPtr credentialPtr;

                var target = General.CreateUriKey(Target);
                // Generic credential read under the Target key; on success credentialPtr must be
                // released with CredFree.
                found = WinApi.CredRead(target, WinApi.CRED_TYPE.GENERIC, 0, out credentialPtr);
                if (found)
                {
                    var credential = (WinApi.NativeCredential)Marshal.PtrToStructure(credentialPtr, typeof(WinApi.NativeCredential));
                    Name = credential.UserName;
                    // CredentialBlobSize counts bytes; dividing by 2 gives UTF-16 characters, e.g.
                    // 16 bytes is 8 characters.
                    Password = Marshal.PtrToStringUni(credential.CredentialBlob, (int)credential.CredentialBlobSize / 2);
                    // The domain is kept in the Comment field, matching what SaveCredential
                    // writes.
                    Domain = credential.Comment;

                    // Freed only after all fields have been copied out of the native structure.
                    WinApi.CredFree(credentialPtr);
                }
                else
                {
                    // Always check the 'last error' here. 
                    // Senseless exceptions and bad runs ensue if you try to evaluate this when you've done something else. 
                    int lastError = Marshal.GetLastWin32Error();
                    // Not found is an expected result and is not logged.
                    if (lastError != WinApi.CredErrors.ERROR_NOT_FOUND)
                    {
                        Logger.LogError($"CredRead error '{lastError}' for target '{target}'");
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.LogException(Target, ex);
                found = false;
            }

            return found;
        }

        /// <summary>
        /// Save the Credential to the Windows Credential store for Target
        /// </summary>
        /// <returns></returns>
        public bool SaveCredential()
        {
            bool success = false;

            // Enterprise persistence; the domain goes into Comment so ReadStoredCredential can
            // read it back.
            var credentials = new WinApi.Credential
            {
                Type = WinApi.CRED_TYPE.GENERIC,
                UserName = Name,
                TargetName = General.CreateUriKey(Target),
                Persist = WinApi.CRED_PERSIST.CRED_PERSIST_ENTERPRISE,
                CredentialBlob = Password,
                Comment = Domain
            };

            // Conversion allocates CredentialBlob with unmanaged memory, which is freed below
            // whether or not the write succeeds.
            var nc = credentials.ToNativeCredential();
            try
            {
                success = WinApi.CredWrite(ref nc, 0);
            }
            catch (Exception ex)
            {
                Logger.LogException(Target, ex);
            }

            //Clean up
            if (nc.CredentialBlob != IntPtr.Zero)
            {
                Marshal.FreeCoTaskMem(nc.CredentialBlob);
            }

            return success;
        }

        /// <summary>
        /// Builds the UI info structure passed to SspiPromptForCredentials.
        /// </summary>
        private WinApi.CREDUI_INFO GetCredUiInfo(IWin32Window owner, string caption)
        {
            var info = new WinApi.CREDUI_INFO();
            if (owner != null)
            {
                info.hwndParent = owner.Handle;
            }
            if (!string.IsNullOrEmpty(caption))
            {
                info.pszCaptionText = caption;
            }
            // The target address is shown as the dialog message; Target must not be null here.
            info.pszMessageText = Target.ToString();
            // cbSize is set last, after all fields, and must hold the structure size expected by
            // the native call.
            info.cbSize = Marshal.SizeOf(info);

            return info;
        }

        private uint GetPromptForCredentialsFlags()
        {
            // Saving is never left to the credential provider; SaveCredential handles storage
            // instead.
            var flags = WinApi.SspiPromptCredentialsFlags.SSPIPFC_CREDPROV_DO_NOT_SAVE;

            if (!SaveDisplayed)
            {
                // With SaveDisplayed false the save checkbox is hidden, so SaveChecked stays
                // false.
                flags |= WinApi.SspiPromptCredentialsFlags.SSPIPFC_NO_CHECKBOX;
            }

            return (uint)flags;
        }

        /// <summary>
        /// Returns the requested names that the system actually has, or the first system package
        /// when none are requested; returns an empty list if enumeration fails.
        /// </summary>
        private List<string> GetPackageNames(IEnumerable<string> requestedNames)
        {
            var names = new List<string>();
            var count = 0U;
            var packagesArray = IntPtr.Zero;

            try
            {
                if (WinApi.EnumerateSecurityPackages(ref count, ref packagesArray) == 0 && count > 0 && packagesArray != IntPtr.Zero)
                {
                    var requestedCount = requestedNames?.Count() ?? 0;
                    // With several names, the result keeps the caller's order, not the system's.
                    if (requestedCount > 1) // Preserve request order
                    {
                        var packages = new List<WinApi.SecPkgInfo>();
                        for (int i = 0; i < count; ++i)
                        {
                            var entryPtr = IntPtr.Add(packagesArray, Marshal.SizeOf<WinApi.SecPkgInfo>() * i);
                            packages.Add(Marshal.PtrToStructure<WinApi.SecPkgInfo>(entryPtr));
                        }

                        foreach (var name in requestedNames)
                        {
                            //Match requested name with actual, otherwise it would be computed
                            if (packages.Exists(item => (item.Name.Equals(name))))
                            {
                                names.Add(name);
                            }
                        }
                    }
                    else if (requestedCount == 1) // No need to enumerate the packages to figure out what the order would be
                    {
                        for (int i = 0; i < count; ++i)
                        {
                            var info = Marshal.PtrToStructure<WinApi.SecPkgInfo>(IntPtr.Add(packagesArray, Marshal.SizeOf<WinApi.SecPkgInfo>() * i));

                            //Match requested name with actual, otherwise it would be computed
                            var requestedName = requestedNames.First();
                            if (info.Name.Equals(requestedName))
                            {
                                names.Add(requestedName);
                                // One requested name needs at most one match.
                                break;
                            }
                        }

                    }
                    else // No requested names, just get the first one
                    {
                        var info = Marshal.PtrToStructure<WinApi.SecPkgInfo>(packagesArray);
                        names.Add(info.Name);
                    }

                }
            }
            finally
            {
                if (packagesArray != IntPtr.Zero)
                {
                    // The enumerated array is system-allocated and freed here even if marshalling
                    // throws.
                    WinApi.FreeContextBuffer(packagesArray);
                }
            }

            return names;
        }
    }
}
