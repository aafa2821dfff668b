/*
 * Serializes a user's client settings to one binary blob and back. GetBLOB writes a signature and
 * version and then hands a Writer to Exchange. SetBLOB checks the same header and then hands a
 * Reader to Exchange, which assigns every field in place. Exchange is the single field list; the
 * Field base class turns each of its calls into a write or a read, with UInt and Bool built on
 * Int. Array entries go through per-type lambdas, and the Reader bounds every length by the bytes
 * still unread.
 */
using System;
using System.IO;
using System.Text;
using IpPbx.Configuration.Model.Info;

namespace IpPbxBLOB
{
    /// <summary>
    /// A user's client settings as one binary blob. Layout (little endian): the signature "IPUS",
    /// the format version (int32), then every field in the order of <see cref="Exchange"/>:
    /// integers as int32, strings as their UTF-16 length (int32) and characters, arrays as their
    /// length (int32) and elements. The entry counts (m_iNumberOf...) are stored apart from the
    /// arrays, so a blob may declare another count than it carries. A null string or array is
    /// stored empty.
    /// </summary>
    public class UserSettings
    {
        private const int Signature = 0x53555049; // "IPUS"
        /// <summary>
        /// SetBLOB rejects any blob whose second int32 differs from this. Blobs of the same version
        /// are read field by field in Exchange order, so changing that order or adding fields while
        /// keeping this value makes older blobs decode at the wrong offsets.
        /// </summary>
        private const int Version = 1;

        /// <summary>
        /// These flags are ints, not bools, and go through Int as int32, so values other than 0 and
        /// 1 survive a round trip.
        /// </summary>
        public int m_bPhoneControl;
        public int m_bDefaultForwardImmediately;
        public string m_sDefaultForwardImmediatelyDialNumber = string.Empty;
        public int m_bDefaultForwardImmediatelyToVoicemail;
        public int m_bTemporaryForwardImmediately;
        public string m_sTemporaryForwardImmediatelyDialNumber = string.Empty;
        public int m_bTemporaryForwardImmediatelyToVoicemail;
        public int m_bForwardDelayed;
        public int m_iForwardDelayedTimeout;
        public string m_sForwardDelayedDialnumber = string.Empty;
        public int m_bForwardDelayedToVoicemail;
        public int m_bForwardOnBusy;
        public string m_sForwardOnBusyDialnumber = string.Empty;
        public int m_bForwardOnBusyToVoicemail;
        public int m_bAlwaysAutoredial;
        public int m_iAutoredialTimeout;
        public int m_bRecordingEnabled;
        public int m_bRecordAllCalls;
        public int m_bStoreCallbackToSeparateFile;
        public string m_szRecordedCallsFolder = string.Empty;
        public int m_bAppSharingAllowed;
        public int m_bAppSharingEnabled;
        public int m_bUseVanityNumbers;
        public int m_bUseIMClientAllowed;
        public int m_bUploadOwnUserPictureAllowed;
        public int m_bChangeOwnUserPictureAllowed;
        public int m_bEditSkinModeAllowed;
        public int m_bSkinChangeAllowed;
        public int m_bMaximizeOnSecondCall;
        public int m_bDontShowEnterEditDlg;
        public int m_bCallNotificationInTray;
        public int m_bCallNotificationInTrayN;
        public int m_bAcceptCallsWithReturn;
        public int m_bEnableNumLock;
        public int m_bTransferViaHookOn;
        public int m_bPopUpOnIncomingCall;
        public int m_bPopUpWhenActive;
        public int m_bMinimizeWhenInactive;
        public int m_bMinimizeToTrayIcon;
        public string m_szSkinName = string.Empty;
        public int m_bAlwaysOnTop;
        public string m_szRingingSoundInternal = string.Empty;
        public string m_szRingingSoundExternal = string.Empty;
        public int m_iRingingInternalInterval;
        public int m_iRingingExternalInterval;
        /// <summary>
        /// The two levels are uint and go through UInt, which stores the same 32 bits as a signed
        /// int32.
        /// </summary>
        public uint m_iRingingInternalLevel;
        public uint m_iRingingExternalLevel;
        public int m_bSignalGroupNotificationCall;
        public int m_bEnableKnockingSound;
        public int m_iCtiRingingMode;
        public int m_bUsePhoneHeadset;
        public int m_bEnableCallRoutingManager;
        public int m_bEnableGraphicalScriptEditor;
        public int m_bEnableLocalSettings;
        public int m_bEnableUserProfile;
        public int m_bEnableForwardings;
        public int m_bUserDefinedEncryptionAllowed;
        public int m_bUserVideoAllowed;
        public int m_bChangeLineNumbersAllowed;

        /// <summary>
        /// No code here derives these counts from the array lengths. GetBLOB writes whatever values
        /// they hold, and SetBLOB reads them without comparing them to the arrays.
        /// </summary>
        public int m_iNumberOfLineKeys;
        public int m_iNumberOfHotkeys;
        public int m_iNumberOfUrlKeys;
        public int m_iNumberOfPhoneSettings;
        public int m_iNumberOfCallbackOnBusyItems;

        /// <summary>
        /// The arrays start empty, never null. SetBLOB replaces each one with a new array sized by
        /// the blob.
        /// </summary>
        public CLineKeySetting[] m_LineKeySettings = new CLineKeySetting[0];
        public HotKeyStruct[] m_HotkeySettings = new HotKeyStruct[0];
        public CTab[] m_Tabs = new CTab[0];
        public CUrlSetting[] m_UrlKeySettings = new CUrlSetting[0];
        public CPhoneSettings[] m_PhoneSettings = new CPhoneSettings[0];
        public CCallbackOnBusyItem[] m_CallbackOnBusyItems = new CCallbackOnBusyItem[0];
        public CRingingSoundSetting[] m_RingingSoundArray = new CRingingSoundSetting[0];
        public CSpecialRelation[] m_SpecialRelation = new CSpecialRelation[0];

        /// <summary>
        /// The bytes are taken with ToArray after the writer's using block has ended, so everything
        /// written has been flushed. MemoryStream.ToArray still works once the stream is closed.
        /// </summary>
        public byte[] GetBLOB()
        {
            using (var stream = new MemoryStream())
            {
                // With Encoding.Unicode each char is written as a two-byte UTF-16 unit. For
                // example, the text "ab" becomes the int32 2 followed by 4 bytes.
                using (var writer = new BinaryWriter(stream, Encoding.Unicode))
                {
                    writer.Write(Signature);
                    writer.Write(Version);
                    Exchange(new Writer(writer));
                }
                return stream.ToArray();
            }
        }

        /// <summary>
        /// Reads every field from the blob; throws InvalidDataException for a blob of another
        /// format or a truncated one.
        /// </summary>
        public void SetBLOB(byte[] blob)
        {
            // A null blob fails at once, before any field is touched.
            if (blob == null)
            {
                throw new ArgumentNullException(nameof(blob));
            }
            // If reading fails partway, the fields Exchange already assigned keep their new
            // values, so the object ends up partly overwritten.
            using (var reader = new BinaryReader(new MemoryStream(blob), Encoding.Unicode))
            {
                try
                {
                    // The || stops early, so the version is read only when the signature matches.
                    // A blob shorter than 4 or 8 bytes hits end of stream and is reported as
                    // truncated.
                    if (reader.ReadInt32() != Signature || reader.ReadInt32() != Version)
                    {
                        throw new InvalidDataException("Not a user settings blob of version " + Version);
                    }
                    Exchange(new Reader(reader));
                }
                catch (EndOfStreamException e)
                {
                    throw new InvalidDataException("The user settings blob is truncated", e);
                }
            }
        }

        /// <summary>
        /// The one list of fields that both directions run through, so writing and reading keep
        /// the same order.
        /// </summary>
        private void Exchange(Field io)
        {
            io.Int(ref m_bPhoneControl);
            io.Int(ref m_bDefaultForwardImmediately);
            io.Text(ref m_sDefaultForwardImmediatelyDialNumber);
            io.Int(ref m_bDefaultForwardImmediatelyToVoicemail);
            io.Int(ref m_bTemporaryForwardImmediately);
            io.Text(ref m_sTemporaryForwardImmediatelyDialNumber);
            io.Int(ref m_bTemporaryForwardImmediatelyToVoicemail);
            io.Int(ref m_bForwardDelayed);
            io.Int(ref m_iForwardDelayedTimeout);
            io.Text(ref m_sForwardDelayedDialnumber);
            io.Int(ref m_bForwardDelayedToVoicemail);
            io.Int(ref m_bForwardOnBusy);
            io.Text(ref m_sForwardOnBusyDialnumber);
            io.Int(ref m_bForwardOnBusyToVoicemail);
            io.Int(ref m_bAlwaysAutoredial);
            io.Int(ref m_iAutoredialTimeout);
            io.Int(ref m_bRecordingEnabled);
            io.Int(ref m_bRecordAllCalls);
            io.Int(ref m_bStoreCallbackToSeparateFile);
            io.Text(ref m_szRecordedCallsFolder);
            io.Int(ref m_bAppSharingAllowed);
            io.Int(ref m_bAppSharingEnabled);
            io.Int(ref m_bUseVanityNumbers);
            io.Int(ref m_bUseIMClientAllowed);
            io.Int(ref m_bUploadOwnUserPictureAllowed);
            io.Int(ref m_bChangeOwnUserPictureAllowed);
            io.Int(ref m_bEditSkinModeAllowed);
            io.Int(ref m_bSkinChangeAllowed);
            io.Int(ref m_bMaximizeOnSecondCall);
            io.Int(ref m_bDontShowEnterEditDlg);
            io.Int(ref m_bCallNotificationInTray);
            io.Int(ref m_bCallNotificationInTrayN);
            io.Int(ref m_bAcceptCallsWithReturn);
            io.Int(ref m_bEnableNumLock);
            io.Int(ref m_bTransferViaHookOn);
            io.Int(ref m_bPopUpOnIncomingCall);
            io.Int(ref m_bPopUpWhenActive);
            io.Int(ref m_bMinimizeWhenInactive);
            io.Int(ref m_bMinimizeToTrayIcon);
            io.Text(ref m_szSkinName);
            io.Int(ref m_bAlwaysOnTop);
            io.Text(ref m_szRingingSoundInternal);
            io.Text(ref m_szRingingSoundExternal);
            io.Int(ref m_iRingingInternalInterval);
            io.Int(ref m_iRingingExternalInterval);
            io.UInt(ref m_iRingingInternalLevel);
            io.UInt(ref m_iRingingExternalLevel);
            io.Int(ref m_bSignalGroupNotificationCall);
            io.Int(ref m_bEnableKnockingSound);
            io.Int(ref m_iCtiRingingMode);
            io.Int(ref m_bUsePhoneHeadset);
            io.Int(ref m_bEnableCallRoutingManager);
            io.Int(ref m_bEnableGraphicalScriptEditor);
            io.Int(ref m_bEnableLocalSettings);
            io.Int(ref m_bEnableUserProfile);
            io.Int(ref m_bEnableForwardings);
            io.Int(ref m_bUserDefinedEncryptionAllowed);
            io.Int(ref m_bUserVideoAllowed);
            io.Int(ref m_bChangeLineNumbersAllowed);

            io.Int(ref m_iNumberOfLineKeys);
            io.Int(ref m_iNumberOfHotkeys);
            io.Int(ref m_iNumberOfUrlKeys);
            io.Int(ref m_iNumberOfPhoneSettings);
            io.Int(ref m_iNumberOfCallbackOnBusyItems);

            // Each lambda gets the Field and the entry and handles that entry's fields in a fixed
            // order. ref x.Title only compiles when Title is a field, so these entry types must
            // keep fields rather than properties.
            io.Array(ref m_LineKeySettings, (f, x) =>
            {
                f.Text(ref x.Title);
                f.Text(ref x.ExtensionOutGoing);
                f.Text(ref x.ExtensionInComing);
                f.Int(ref x.DefaultLine);
                f.Int(ref x.ExtOutByAdmin);
                f.Int(ref x.HideDialNumber);
                f.Int(ref x.EnableWrapUpTime);
                f.Int(ref x.WrapUpTimeout);
                f.Int(ref x.LineDisabled);
            });
            io.Array(ref m_HotkeySettings, (f, x) =>
            {
                f.Int(ref x.Key);
                f.Int(ref x.ScanCode);
                f.Int(ref x.Command);
                f.Int(ref x.Alt);
                f.Int(ref x.Ctrl);
                f.Int(ref x.Shift);
                // Dirty and IsRegistered are bools and go through Bool, which stores 1 or 0 as an
                // int32.
                f.Bool(ref x.Dirty);
                f.Bool(ref x.IsRegistered);
            });
            io.Array(ref m_Tabs, (f, x) =>
            {
                f.Text(ref x.Title);
                f.Int(ref x.GroupID);
                f.Int(ref x.PageNumber);
            });
            io.Array(ref m_UrlKeySettings, (f, x) =>
            {
                f.Text(ref x.Title);
                f.Text(ref x.CommandLine);
                f.Text(ref x.CurrentDirectory);
                f.Text(ref x.UserBitmap);
            });
            io.Array(ref m_PhoneSettings, (f, x) =>
            {
                f.Text(ref x.PhoneType);
                f.Int(ref x.RingingToneInternal);
                f.Int(ref x.VolumeOfRingingToneInternal);
                f.Int(ref x.RingingToneExternal);
                f.Int(ref x.VolumeOfRingingToneExternal);
                f.Int(ref x.VolumeOfHandsfreeSpeaker);
                f.Int(ref x.VolumeOfHandsetSpeaker);
                f.Int(ref x.VolumeOfHeadsetSpeaker);
                f.Int(ref x.VolumeOfHandsfreeMicrophone);
                f.Int(ref x.LabelContrastValue);
                f.Int(ref x.LcdContrastValue);
                f.Int(ref x.OptionLabelContrastValue1);
                f.Int(ref x.OptionLabelContrastValue2);
                f.Int(ref x.OptionLabelContrastValue3);
                f.Int(ref x.OptionLabelContrastValue4);
                f.UInt(ref x.SelfLabelingFlags);
                // NumberOfProgKeys is stored as its own value, and Array writes the nested array's
                // real length after it, so the two can disagree just like the top-level counts.
                f.Int(ref x.NumberOfProgKeys);
                // The nested array is written inside each phone setting entry, so its length and
                // entries sit between that entry's fields and the next entry.
                f.Array(ref x.m_ProgKeySettings, (g, key) =>
                {
                    g.Int(ref key.ItspKeyCode);
                    g.Int(ref key.SortOfKey);
                    g.Int(ref key.Mapping);
                });
            });
            io.Array(ref m_CallbackOnBusyItems, (f, x) =>
            {
                f.Int(ref x.ItemId);
                f.Text(ref x.PeersNumber);
                f.Text(ref x.PeersPbxUserName);
                f.Int(ref x.PeerUserId);
                f.Text(ref x.OwnExtension);
                f.Int(ref x.OwnLine);
                f.Int(ref x.Signaled);
                f.Int(ref x.Year);
                f.Int(ref x.Month);
                f.Int(ref x.Day);
                f.Int(ref x.Hour);
                f.Int(ref x.Minute);
                f.Int(ref x.Second);
            });
            io.Array(ref m_RingingSoundArray, (f, x) =>
            {
                f.Text(ref x.Name);
                f.Text(ref x.Number);
                f.Text(ref x.FileName);
                f.Int(ref x.RingingInterval);
                f.UInt(ref x.SWWaveEndpoingRingingLevel);
            });
            io.Array(ref m_SpecialRelation, (f, x) =>
            {
                f.UInt(ref x.PartnerUserId);
                f.UInt(ref x.RelationType);
            });
        }

        /// <summary>
        /// Every operation takes its value by ref, so a single call in Exchange either reads the
        /// field to write it out or assigns it from the blob.
        /// </summary>
        private abstract class Field
        {
            public abstract void Int(ref int value);
            public abstract void Text(ref string value);

            /// <summary>
            /// The bits are reinterpreted, not converted. For example, 0xFFFFFFFF is written as the
            /// int32 -1, and -1 read back becomes 0xFFFFFFFF again, without any overflow check.
            /// </summary>
            public void UInt(ref uint value)
            {
                var signed = unchecked((int)value);
                Int(ref signed);
                value = unchecked((uint)signed);
            }

            /// <summary>
            /// Any positive int32 reads back as true, while zero and negative values read back as
            /// false. A stored -1 therefore becomes false.
            /// </summary>
            public void Bool(ref bool value)
            {
                var number = value ? 1 : 0;
                Int(ref number);
                value = number > 0;
            }

            /// <summary>
            /// The class and new() constraints let Reader create every entry and let Writer replace
            /// a null entry with a fresh one.
            /// </summary>
            public abstract void Array<T>(ref T[] items, Action<Field, T> entry) where T : class, new();
        }

        private sealed class Writer : Field
        {
            private readonly BinaryWriter writer;

            public Writer(BinaryWriter writer)
            {
                this.writer = writer;
            }

            /// <summary>
            /// Writes 4 bytes, little endian as BinaryWriter always does.
            /// </summary>
            public override void Int(ref int value)
            {
                writer.Write(value);
            }

            public override void Text(ref string value)
            {
                // A null string is written with length 0, so it reads back as an empty string, not
                // as null.
                var text = value ?? string.Empty;
                writer.Write(text.Length);
                writer.Write(text.ToCharArray());
            }

            public override void Array<T>(ref T[] items, Action<Field, T> entry)
            {
                // A null array is written with length 0 and reads back as an empty array.
                var list = items ?? new T[0];
                writer.Write(list.Length);
                foreach (var item in list)
                {
                    // A null entry is written as a default-constructed entry, so the written
                    // length always matches the number of entries that follow.
                    entry(this, item ?? new T());
                }
            }
        }

        private sealed class Reader : Field
        {
            private readonly BinaryReader reader;

            public Reader(BinaryReader reader)
            {
                this.reader = reader;
            }

            /// <summary>
            /// ReadInt32 throws EndOfStreamException when fewer than 4 bytes remain, which SetBLOB
            /// reports as a truncated blob.
            /// </summary>
            public override void Int(ref int value)
            {
                value = reader.ReadInt32();
            }

            public override void Text(ref string value)
            {
                var length = Count();
                // ReadChars returns fewer chars at end of stream instead of throwing. Count only
                // bounds the length by bytes, not by two-byte chars, so this check is still
                // needed. For example, with 10 bytes left a length of 8 passes Count, but only 5
                // chars can be read, so it throws here.
                var chars = reader.ReadChars(length);
                if (chars.Length != length)
                {
                    throw new EndOfStreamException();
                }
                value = new string(chars);
            }

            public override void Array<T>(ref T[] items, Action<Field, T> entry)
            {
                // Count limits the array size to the bytes left, so a corrupt length cannot make
                // the reader allocate an array larger than the blob.
                items = new T[Count()];
                for (var i = 0; i < items.Length; i++)
                {
                    // Each entry is created before the lambda fills it, so entries never come back
                    // null from a read.
                    items[i] = new T();
                    entry(this, items[i]);
                }
            }

            /// <summary>
            /// A length, which can be no larger than the bytes left in the blob.
            /// </summary>
            private int Count()
            {
                var count = reader.ReadInt32();
                // A count above the unread byte total cannot be real data. For example, in a
                // 100-byte blob at position 96, at most 4 is accepted, and a negative count is
                // rejected.
                if (count < 0 || count > reader.BaseStream.Length - reader.BaseStream.Position)
                {
                    throw new InvalidDataException("Invalid length " + count + " in the user settings blob");
                }
                return count;
            }
        }
    }
}
