/*
 * Masks secret byte fields in user, phone-client and port transfer objects when the current
 * principal lacks the SecureValuesR role, and restores them from the database when those objects
 * come back. Hiding swaps every non-empty secret (RIPINs, passwords, pre-shared keys, ports'
 * SIPPassword parameters) for one shared DES-encrypted placeholder, built lazily from
 * HiddenString. Reverting compares each incoming field with that placeholder: an equal field is
 * replaced by the stored value looked up by user, port or entry id, and any other value is kept as
 * the caller's new one. Every public method first asks UserHasRoleSecureValuesR and returns true,
 * changing nothing, when the role is held; otherwise it works in place and returns false.
 */
using System;
using SWConfigDataLib.Datamanager;
using SWConfigDataSharedLib.Security;
using SWConfigDataSharedLib.Tracing;
using RenviLix.Transport.Users;
using IppbxServer = RenviLix.Transport.IppbxServer;
using PhoneClient = RenviLix.Transport.PhoneClient;
using PortManagerModel = RenviLix.Transport.PortManager;
using SharedWcfModel = RenviLix.Transport;

namespace RenviLix.Security
{
    internal static class StringHide
    {
        /// <summary>
        /// Returns false when there is no current principal, when the principal lacks
        /// SecureValuesR, or when the lookup throws, so any failure leads callers to mask values
        /// rather than show them.
        /// </summary>
        private static bool UserHasRoleSecureValuesR()
        {
            try
            {
                SPrincipal stithPrincipal = SWSSecurityManager.GetCurrentPrincipal();
                if (stithPrincipal == null)
                {
                    ClassTrace.TraceWarning("UserHasRoleSecureValuesR", "False becuause of no current principal");
                    return false;
                }

                if (!stithPrincipal.IsInRole(BuildInRoles.SecureValuesR.ToString()))
                {
                    ClassTrace.TraceVerbose("UserHasRoleSecureValuesR",
                            "False becuause of user is not role SecureValuesR");
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("UserHasRoleSecureValuesR", "False becuause of error: {0}", ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Plain-text placeholder; in this class only its DES-encrypted form is written into
        /// entries, while IsHiddenString compares against the plain text.
        /// </summary>
        public static string HiddenString
        {
            get { return "*****"; }
        }

        public static byte[] HiddenStringDES
        {
            get
            {
                // Encrypts the placeholder on first use; the lock keeps two first callers from
                // running EncryptDES at the same time. Every masked field then holds this same
                // array instance, which IsHiddenStringDES compares against.
                if (hiddenStringDES == null)
                {
                    lock (lockCrypt)
                    {
                        ClassTrace.TraceVerbose("HiddenStringDES", "Initialize encrypted string");
                        hiddenStringDES = new SCrypt().EncryptDES(HiddenString);
                    }
                }
                return hiddenStringDES;
            }
        }

        public static bool IsHiddenString(string str)
        {
            // Ordinary string equality, so only the exact five-asterisk text matches and null
            // returns false.
            return str == HiddenString;
        }

        public static bool IsHiddenStringDES(byte[] bytes)
        {
            if (bytes == null)
            {
                return false;
            }
            // Reading HiddenStringDES.Length also runs the lazy initialization, so the field read
            // in the loop below has been set by then.
            if (bytes.Length != HiddenStringDES.Length)
            {
                return false;
            }
            // Byte-by-byte comparison: an array of equal length that differs in any single byte
            // counts as a real new value, not as the marker.
            for (int count = 0; count < bytes.Length; count++)
            {
                if (bytes[count] != hiddenStringDES[count])
                {
                    return false;
                }
            }
            return true;
        }

        private static void HideStringDES(ref byte[] strDES)
        {
            // Null and empty arrays stay as they are, so a field with no secret remains
            // distinguishable from a masked one; any other value is replaced through the ref by
            // the shared placeholder array.
            if (strDES != null && strDES.Length != 0)
            {
                strDES = HiddenStringDES;
            }
        }

        private static void RevertHiddenStringDES(ref byte[] hiddenString, byte[] newValue)
        {
            // Only a field still holding the placeholder is overwritten, so a value the client
            // changed is kept; if newValue is null, the field becomes null.
            if (IsHiddenStringDES(hiddenString))
            {
                hiddenString = newValue;
            }
        }

        /// <summary>
        /// Returns true and touches nothing when the caller holds SecureValuesR; otherwise masks
        /// the entry in place and returns false. The other public overloads follow the same
        /// contract.
        /// </summary>
        public static bool HideSecureRelevantValues(TUserEnum.TUserEntry tUserEntry)
        {
            ClassTrace.TraceVerbose("HideSecureRelevantValues", "TUserEntry");

            if (UserHasRoleSecureValuesR())
            {
                return true;
            }

            HideSecureRelevantValuesTUserEntry(tUserEntry);

            return false;
        }

        public static bool HideSecureRelevantValues(IppbxServer.TUserEnum.TUserEntry tUserEntry)
        {
            ClassTrace.TraceVerbose("HideSecureRelevantValues", "IpPbxServer.TUserEnum.TUserEntry");

            if (UserHasRoleSecureValuesR())
            {
                return true;
            }

            HideSecureRelevantValuesTUserEntry(tUserEntry);

            return false;
        }

        public static bool HideSecureRelevantValues(PhoneClient.TUserEnum.TUserEntry tUserEntry)
        {
            ClassTrace.TraceVerbose("HideSecureRelevantValues", "PhoneClient.TUserEnum.TUserEntry");

            if (UserHasRoleSecureValuesR())
            {
                return true;
            }

            HideSecureRelevantValuesTUserEntry(tUserEntry);

            return false;
        }

        public static bool HideSecureRelevantValues(TUserEnum.TUserEntry[] tUserEntries)
        {
            ClassTrace.TraceVerbose("HideSecureRelevantValues", "TUserEntry[]");

            if (UserHasRoleSecureValuesR())
            {
                return true;
            }

            // A null array is logged and reported as false, the same result as a successful mask,
            // so the return value tells only whether the role was present.
            if (tUserEntries == null)
            {
                ClassTrace.TraceWarning("HideSecureRelevantValues", "Invalid user entries");
                return false;
            }

            // Null elements are tolerated because the helper logs and skips them; for example, an
            // array of three entries whose middle one is null gets its first and third entries
            // masked.
            for (int count = 0; count < tUserEntries.Length; count++)
            {
                HideSecureRelevantValuesTUserEntry(tUserEntries[count]);
            }

            return false;
        }

        public static bool HideSecureRelevantValues(IppbxServer.TUserEnum.TUserEntry[] tUserEntries)
        {
            ClassTrace.TraceVerbose("HideSecureRelevantValues", "IpPbxServer.TUserEnum.TUserEntry[]");

            if (UserHasRoleSecureValuesR())
            {
                return true;
            }

            if (tUserEntries == null)
            {
                ClassTrace.TraceWarning("HideSecureRelevantValues", "Invalid user entries");
                return false;
            }

            for (int count = 0; count < tUserEntries.Length; count++)
            {
                HideSecureRelevantValuesTUserEntry(tUserEntries[count]);
            }

            return false;
        }

        /// <summary>
        /// View entries go through the same private dispatcher, which masks only their RIPIN.
        /// </summary>
        public static bool HideSecureRelevantValues(PhoneClient.TPhoneClientViewEnum.TPhoneClientViewEntry[] tUserEntries)
        {
            ClassTrace.TraceVerbose("HideSecureRelevantValues", "TPhoneClientViewEntry[]");

            if (UserHasRoleSecureValuesR())
            {
                return true;
            }

            if (tUserEntries == null)
            {
                ClassTrace.TraceWarning("HideSecureRelevantValues", "Invalid user entries");
                return false;
            }

            for (int count = 0; count < tUserEntries.Length; count++)
            {
                HideSecureRelevantValuesTUserEntry(tUserEntries[count]);
            }

            return false;
        }

        /// <summary>
        /// Dispatches on the runtime type: phone-client user entries have their IpPbx password, RI
        /// password and RIPIN masked, while the other three accepted types have only their RIPIN
        /// masked.
        /// </summary>
        private static void HideSecureRelevantValuesTUserEntry(object tUserEntry)
        {
            ClassTrace.TraceVerbose("HideSecureRelevantValuesNoRoleCheck");

            if (tUserEntry == null)
            {
                ClassTrace.TraceWarning("HideSecureRelevantValuesNoRoleCheck", "Invalid user entry");
                return;
            }

            if (tUserEntry is TUserEnum.TUserEntry)
            {
                HideStringDES(ref (tUserEntry as TUserEnum.TUserEntry).m_RIPIN);
            }
            else if (tUserEntry is IppbxServer.TUserEnum.TUserEntry)
            {
                HideStringDES(ref (tUserEntry as IppbxServer.TUserEnum.TUserEntry).m_RIPIN);
            }
            else if (tUserEntry is PhoneClient.TUserEnum.TUserEntry)
            {
                PhoneClient.TUserEnum.TUserEntry userEntry = tUserEntry as PhoneClient.TUserEnum.TUserEntry;
                HideStringDES(ref userEntry.m_IpPbxPassword);
                HideStringDES(ref userEntry.m_RIPassword);
                HideStringDES(ref userEntry.m_RIPIN);
            }
            else if (tUserEntry is PhoneClient.TPhoneClientViewEnum.TPhoneClientViewEntry)
            {
                HideStringDES(ref (tUserEntry as PhoneClient.TPhoneClientViewEnum.TPhoneClientViewEntry).m_RIPIN);
            }
            else
            {
                // Any other type is rejected with an ArgumentException whose message is the type
                // name, instead of being passed through unmasked.
                throw new ArgumentException(tUserEntry.GetType().ToString());
            }
        }

        /// <summary>
        /// Restores the masked values of an entry sent back by a caller without SecureValuesR; for
        /// a caller with the role, the entry is taken as sent, just as hiding left it unmasked.
        /// </summary>
        public static bool RevertSecureRelevantValues(TUserEnum.TUserEntry tUserEntry)
        {
            ClassTrace.TraceVerbose("RevertSecureRelevantValues", "TUserEntry");

            if (UserHasRoleSecureValuesR())
            {
                return true;
            }

            RevertSecureRelevantValuesNoRoleCheck(tUserEntry);

            return false;
        }

        public static bool RevertSecureRelevantValues(TUserEnum.TUserEntry[] tUserEntries)
        {
            ClassTrace.TraceVerbose("RevertSecureRelevantValues", "TUserEnum[]");

            if (UserHasRoleSecureValuesR())
            {
                return true;
            }

            if (tUserEntries == null)
            {
                ClassTrace.TraceWarning("HideSecureRelevantValues", "Invalid user entries");
                return false;
            }

            for (int count = 0; count < tUserEntries.Length; count++)
            {
                // Null elements are logged and skipped by the helper, so the remaining entries are
                // still reverted.
                RevertSecureRelevantValuesNoRoleCheck(tUserEntries[count]);
            }

            return false;
        }

        public static bool RevertSecureRelevantValues(PhoneClient.TUserEnum.TUserEntry tUserEntry)
        {
            ClassTrace.TraceVerbose("RevertSecureRelevantValues", "PhoneClient.TUserEnum.TUserEntry");

            if (UserHasRoleSecureValuesR())
            {
                return true;
            }

            RevertSecureRelevantValuesNoRoleCheck(tUserEntry);

            return false;
        }

        /// <summary>
        /// Reads the user id, loads that user's stored row and writes the stored RIPIN back into
        /// every field that still equals the placeholder.
        /// </summary>
        private static void RevertSecureRelevantValuesNoRoleCheck(object tUserEntry)
        {
            ClassTrace.TraceVerbose("RevertSecureRelevantValues");

            if (tUserEntry == null)
            {
                ClassTrace.TraceWarning("RevertSecureRelevantValues", "Invalid user entry");
                return;
            }

            int userId = 0;
            if (tUserEntry is TUserEnum.TUserEntry)
            {
                userId = (tUserEntry as TUserEnum.TUserEntry).m_UserID;
            }
            else if (tUserEntry is IppbxServer.TUserEnum.TUserEntry)
            {
                userId = (tUserEntry as IppbxServer.TUserEnum.TUserEntry).m_UserID;
            }
            else if (tUserEntry is PhoneClient.TUserEnum.TUserEntry)
            {
                userId = (tUserEntry as PhoneClient.TUserEnum.TUserEntry).m_UserID;
            }
            else
            {
                throw new ArgumentException(tUserEntry.GetType().ToString());
            }

            // Id 0 is a user not yet stored, so there is nothing to restore from and the
            // placeholders are left in place.
            if (userId == 0)
            {
                ClassTrace.TraceInfo("RevertSecureRelevantValues",
                    "User ID is 0. Can not revert values of a new user.");
                return;
            }

            byte[] revertedPassword = null;
            byte[] revertedRipin = null;

            using (DMUser sqlObject = new DMUser())
            {
                DataSetUser dataset = new DataSetUser();
                try
                {
                    sqlObject.fillDataSet(ref dataset, new SWConfigDataLib.Factories.OrderBy[0], true, false,
                        DMUser.SubtableNames.NONE, userId, "", "", "",
                        SWConfigDataLib.Factories.SBoolean.NullBoolean,
                        SWConfigDataLib.Factories.SBoolean.NullBoolean,
                        "", "");

                    // Zero rows or several rows abort the revert with an error trace, leaving the
                    // entry's placeholders unchanged.
                    if (dataset.Users.Rows.Count != 1)
                    {
                        ClassTrace.TraceError("RevertSecureRelevantValues", "Invalid user entry ID {0}.", userId);
                        return;
                    }

                    ClassTrace.TraceInfo("RevertSecureRelevantValues", "Revert strings of UserID {0}", userId);

                    if (!dataset.Users[0].IsRIPINNull())
                    {
                        // The array is cloned so the entry gets its own copy rather than one
                        // belonging to the dataset, which is disposed in the finally block below.
                        revertedRipin = dataset.Users[0].RIPIN.Clone() as byte[];
                    }
                }
                finally
                {
                    if (dataset != null)
                    {
                        dataset.Dispose();
                    }
                }
            }

            // Same type dispatch as above; the type was already validated there, so no else branch
            // is needed.
            if (tUserEntry is TUserEnum.TUserEntry)
            {
                RevertHiddenStringDES(ref (tUserEntry as TUserEnum.TUserEntry).m_RIPIN, revertedRipin);
            }
            else if (tUserEntry is IppbxServer.TUserEnum.TUserEntry)
            {
                RevertHiddenStringDES(ref (tUserEntry as IppbxServer.TUserEnum.TUserEntry).m_RIPIN, revertedRipin);
            }
            else if (tUserEntry is PhoneClient.TUserEnum.TUserEntry)
            {
                PhoneClient.TUserEnum.TUserEntry userEntry = tUserEntry as PhoneClient.TUserEnum.TUserEntry;
                RevertHiddenStringDES(ref userEntry.m_IpPbxPassword, revertedPassword);
                RevertHiddenStringDES(ref userEntry.m_RIPIN, revertedRipin);
            }
        }

        /// <summary>
        /// Masks the pre-shared key through the caller's ref, so the caller's own variable ends up
        /// pointing at the shared placeholder when the key was non-empty.
        /// </summary>
        public static bool HideSecureRelevantValues(ref byte[] preSharedKeyData)
        {
            ClassTrace.TraceVerbose("HideSecureRelevantValues", "PSK (Byte Array)");

            if (UserHasRoleSecureValuesR())
            {
                return true;
            }

            if (preSharedKeyData == null)
            {
                ClassTrace.TraceWarning("HideSecureRelevantValues", "Invalid PreSharedKey data");
                return false;
            }

            HideStringDES(ref preSharedKeyData);

            return false;
        }

        /// <summary>
        /// Loads the stored key for entryId from the port-bundle tables when isPortPSK is true and
        /// from the user tables otherwise, then restores it only if preSharedKeyData still equals
        /// the placeholder.
        /// </summary>
        public static bool RevertSecureRelevantValues(int entryId, ref byte[] preSharedKeyData, bool isPortPSK)
        {
            ClassTrace.TraceVerbose("RevertSecureRelevantValues", "PreShared Key (Byte Array)");

            if (UserHasRoleSecureValuesR())
            {
                return true;
            }

            if (preSharedKeyData == null)
            {
                ClassTrace.TraceWarning("ResetSecureRelevantValues", "Invalid PreSharedKey data");
                return false;
            }

            byte[] revertedPreSharedKeyData = null;

            if (isPortPSK)
            {
                using (DMPortBundle sqlObject = new DMPortBundle())
                using (DataSetPortBundle dataset = new DataSetPortBundle())
                {
                    sqlObject.FillDataSetWithPSK(dataset, entryId, PSKType.Port);
                    // With no stored key the method returns false without touching
                    // preSharedKeyData, so a placeholder sent by the caller stays in place.
                    if (dataset.PortPSK.Rows.Count == 0)
                    {
                        ClassTrace.TraceError("ResetSecureRelevantValues", "No port PSK found in database");
                        return false;
                    }

                    // Only the first returned row is used.
                    revertedPreSharedKeyData = dataset.PortPSK[0].PSK;
                }
            }
            else
            {
                using (DMUser sqlObject = new DMUser())
                using (DataSetUser dataset = new DataSetUser())
                {
                    sqlObject.FillDataSetWithPSK(dataset, entryId, PSKType.Port);
                    if (dataset.PSK.Rows.Count == 0)
                    {
                        ClassTrace.TraceError("ResetSecureRelevantValues", "No user PSK found in database");
                        return false;
                    }

                    revertedPreSharedKeyData = dataset.PSK[0].PSK;
                }
            }

            // An empty stored row gives nothing special: whatever PSK value the row holds,
            // including null, replaces a placeholder.
            RevertHiddenStringDES(ref preSharedKeyData, revertedPreSharedKeyData);

            return false;
        }

        /// <summary>
        /// Each entry goes through the public TPortEntry overload, which repeats the role check
        /// once per entry.
        /// </summary>
        public static bool HideSecureRelevantValues(PortManagerModel.TPortEnum tPortEnum)
        {
            ClassTrace.TraceVerbose("HideSecureRelevantValues", "PortManager.TPortEnum");
            
            if (UserHasRoleSecureValuesR())
            {
                return true;
            }

            if (tPortEnum == null)
            {
                ClassTrace.TraceWarning("HideSecureRelevantValues", "Invalid PortManager.TPortEnum data");
                return false;
            }

            for (int i = 0; i < tPortEnum.PortEntries.Length; i++)
            {
                HideSecureRelevantValues(tPortEnum.PortEntries[i]);
            }

            return false;
        }

        public static bool HideSecureRelevantValues(PortManagerModel.TPortEnum.TPortEntry tPortEntry)
        {
            ClassTrace.TraceVerbose("HideSecureRelevantValues", "PortManager.TPortEnum.TPortEntry");

            if (UserHasRoleSecureValuesR())
            {
                return true;
            }

            if (tPortEntry == null)
            {
                ClassTrace.TraceWarning("HideSecureRelevantValues", "Invalid PortManager.TPortEnum.TPortEntry data");
                return false;
            }

            for (int i = 0; i < tPortEntry.m_TPortParameterEnum.PortParametersEntries.Length; i++)
            {
                // Only parameters named exactly SIPPassword are masked, since string Equals is
                // case-sensitive; for example, a port with the parameters SIPUser and SIPPassword
                // has only the second one's binary value replaced.
                if (tPortEntry.m_TPortParameterEnum.PortParametersEntries[i].m_Name.Equals("SIPPassword"))
                {
                    HideStringDES(ref tPortEntry.m_TPortParameterEnum.PortParametersEntries[i].m_ValueBinary);
                }
            }

            return false;
        }

        /// <summary>
        /// Same walk as the PortManager overloads above, applied to the IppbxServer port types.
        /// </summary>
        public static bool HideSecureRelevantValues(IppbxServer.TPortEnum tPortEnum)
        {
            ClassTrace.TraceVerbose("HideSecureRelevantValues", "IppbxServer.TPortEnum");
            
            if (UserHasRoleSecureValuesR())
            {
                return true;
            }

            if (tPortEnum == null)
            {
                ClassTrace.TraceWarning("HideSecureRelevantValues", "Invalid IppbxServer.TPortEnum data");
                return false;
            }

            for (int count = 0; count < tPortEnum.PortEntries.Length; count++)
            {
                HideSecureRelevantValues(tPortEnum.PortEntries[count]);
            }

            return false;
        }

        public static bool HideSecureRelevantValues(IppbxServer.TPortEnum.TPortEntry tPortEntry)
        {
            ClassTrace.TraceVerbose("HideSecureRelevantValues", "IppbxServer.TPortEnum.TPortEntry");
            
            if (UserHasRoleSecureValuesR())
            {
                return true;
            }

            if (tPortEntry == null)
            {
                ClassTrace.TraceWarning("HideSecureRelevantValues", "Invalid IppbxServer.TPortEnum.TPortEntry data");
                return false;
            }

            for (int count = 0; count < tPortEntry.m_TPortParameterEnum.PortParametersEntries.Length; count++)
            {
                if (tPortEntry.m_TPortParameterEnum.PortParametersEntries[count].m_Name.Equals("SIPPassword"))
                {
                    HideStringDES(ref tPortEntry.m_TPortParameterEnum.PortParametersEntries[count].m_ValueBinary);
                }
            }

            return false;
        }

        /// <summary>
        /// Walks bundles, then each bundle's port entries, then their parameters; the role is
        /// checked here and again for each bundle entry, but not in the private per-port step.
        /// </summary>
        public static bool HideSecureRelevantValues(SharedWcfModel.PortBundle.TPortBundleEnum tPortBundleEnum)
        {
            ClassTrace.TraceVerbose("HideSecureRelevantValues", "PortBundle.TPortBundleEnum");
            
            if (UserHasRoleSecureValuesR())
            {
                return true;
            }

            if (tPortBundleEnum == null)
            {
                ClassTrace.TraceWarning("HideSecureRelevantValues", "Invalid PortBundle.TPortBundleEnum data");
                return false;
            }

            for (int count = 0; count < tPortBundleEnum.PortBundleEntries.Length; count++)
            {
                HideSecureRelevantValues(tPortBundleEnum.PortBundleEntries[count]);
            }

            return false;
        }

        public static bool HideSecureRelevantValues(SharedWcfModel.PortBundle.TPortBundleEnum.TPortBundleEntry tPortBundleEntry)
        {
            ClassTrace.TraceVerbose("HideSecureRelevantValues", "PortBundle.TPortBundleEnum.TPortBundleEntry");
            
            if (UserHasRoleSecureValuesR())
            {
                return true;
            }

            if (tPortBundleEntry == null)
            {
                ClassTrace.TraceWarning("HideSecureRelevantValues",
                        "Invalid PortBundle.TPortBundleEnum.TPortBundleEntry data");
                return false;
            }

            for (int i = 0; i < tPortBundleEntry.m_TPortEnum.PortEntries.Length; i++)
            {
                HideSecureRelevantValues(tPortBundleEntry.m_TPortEnum.PortEntries[i]);
            }

            return false;
        }

        /// <summary>
        /// Has no role check of its own; in this class it is reached only from the bundle-entry
        /// overload, which has already checked.
        /// </summary>
        private static void HideSecureRelevantValues(SharedWcfModel.PortBundle.TPortEnum.TPortEntry tPortEntry)
        {
            ClassTrace.TraceVerbose("HideSecureRelevantValues", "PortBundle.TPortEnum.TPortEntry[]");

            if (tPortEntry == null)
            {
                ClassTrace.TraceWarning("HideSecureRelevantValues", "Invalid PortBundle.TPortEnum.TPortEntry data");
                return;
            }

            for (int i = 0; i < tPortEntry.m_TPortParameterEnum.PortParametersEntries.Length; i++)
            {
                if (tPortEntry.m_TPortParameterEnum.PortParametersEntries[i].m_Name.Equals("SIPPassword"))
                {
                    HideStringDES(ref tPortEntry.m_TPortParameterEnum.PortParametersEntries[i].m_ValueBinary);
                }
            }
        }

        public static bool RevertSecureRelevantValues(ref SharedWcfModel.PortBundle.TPortBundleEnum tPortBundleEnum)
        {
            ClassTrace.TraceVerbose("RevertSecureRelevantValues", "PortBundle.TPortBundleEnum");
            
            if (UserHasRoleSecureValuesR())
            {
                return true;
            }

            if (tPortBundleEnum == null)
            {
                ClassTrace.TraceWarning("ResetSecureRelevantValues", "Invalid PortBundle.TPortBundleEnum object data");
                return false;
            }

            for (int i = 0; i < tPortBundleEnum.PortBundleEntries.Length; i++)
            {
                // Each bundle entry is passed by ref as an array element, so any replacement made
                // downstream lands in the array itself.
                RevertSecureRelevantValues(ref tPortBundleEnum.PortBundleEntries[i]);
            }

            return false;
        }

        public static bool RevertSecureRelevantValues(
                ref SharedWcfModel.PortBundle.TPortBundleEnum.TPortBundleEntry tPortBundleEntry)
        {
            ClassTrace.TraceVerbose("RevertSecureRelevantValues", "PortBundle.TPortBundleEnum.TPortBundleEntry");
            
            if (UserHasRoleSecureValuesR())
            {
                return true;
            }

            if (tPortBundleEntry == null)
            {
                ClassTrace.TraceWarning("ResetSecureRelevantValues",
                        "Invalid PortBundle.TPortBundleEnum.TPortBundleEntry object data");
                return false;
            }

            for (int i = 0; i < tPortBundleEntry.m_TPortEnum.PortEntries.Length; i++)
            {
                RevertSecureRelevantValues(ref tPortBundleEntry.m_TPortEnum.PortEntries[i]);
            }

            return false;
        }

        private static void RevertSecureRelevantValues(
                ref SharedWcfModel.PortBundle.TPortEnum.TPortEntry tPortEntry)
        {
            ClassTrace.TraceVerbose("RevertSecureRelevantValues", "PortBundle.TPortEnum.TPortEntry");

            if (tPortEntry == null)
            {
                ClassTrace.TraceWarning("ResetSecureRelevantValues",
                        "Invalid PortBundle.TPortEnum.TPortEntry object data");
                return;
            }

            // Port id 0 is a port not yet stored, which has no saved password to restore.
            if (tPortEntry.m_PortID == 0)
            {
                ClassTrace.TraceInfo("RevertSecureRelevantValues",
                    "PortID is 0. Can not revert values of a new port.");
                return;
            }

            byte[] revertedPassword = null;

            using (SWConfigDataLib.Datamanager.DMPortManager sqlObject = new DMPortManager())
            using (SWConfigDataLib.Datamanager.DataSetPortManager dataset = new DataSetPortManager())
            {
                sqlObject.fillDataSetWithPortParameters(dataset, tPortEntry.m_PortID, "SIPPassword");
                // Only the SIPPassword parameter of this port is requested; anything other than
                // exactly one row, including a port without that parameter, ends the revert with
                // just a verbose trace.
                if (dataset.PortParameters.Rows.Count != 1)
                {
                    ClassTrace.TraceVerbose("RevertSecureRelevantValues", "No SIPPassword PortParametersEntry");
                    return;
                }
                
                ClassTrace.TraceInfo("RevertSecureRelevantValues", "Revert strings of PortEntry (PortID: {0})",
                        tPortEntry.m_PortID);

                foreach (DataSetPortManager.PortParametersRow row in dataset.PortParameters)
                {
                    // Takes the first row matching this port, the SIPPassword name and a non-null
                    // binary value; if the single row's value is null, revertedPassword stays
                    // null.
                    if (row.PortID == tPortEntry.m_PortID && row.Name == "SIPPassword" && !row.IsValueBinaryNull())
                    {
                        revertedPassword = row.ValueBinary;
                        break;
                    }
                }
            }

            foreach (SharedWcfModel.PortBundle.TPortParameterEnum.TPortParameterEntry tPortParameterEntry in 
                    tPortEntry.m_TPortParameterEnum.PortParametersEntries)
            {
                // Entries flagged m_ValueBinary_Is_Null are skipped; any other SIPPassword entry
                // still holding the placeholder receives the stored value, or null when none was
                // found.
                if (tPortParameterEntry.m_Name == "SIPPassword" && !tPortParameterEntry.m_ValueBinary_Is_Null)
                {
                    RevertHiddenStringDES(ref tPortParameterEntry.m_ValueBinary, revertedPassword);
                }
            }
        }

        /// <summary>
        /// Trace source for every message in this class, tagged with the WebServices module.
        /// </summary>
        private static STraceInfo ClassTrace = new STraceInfo(TraceModules.WebServices, typeof(StringHide));

        /// <summary>
        /// Cache for the encrypted placeholder; it stays null until HiddenStringDES is first read.
        /// </summary>
        private static byte[] hiddenStringDES = null;

        /// <summary>
        /// Guards the first encryption of the placeholder in HiddenStringDES.
        /// </summary>
        private static readonly object lockCrypt = new object();
    }
}
