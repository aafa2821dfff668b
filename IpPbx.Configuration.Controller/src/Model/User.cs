/*
 * Entity for a PBX user: identity and login, forwarding and list options, voicemail, codec and
 * media settings, login permissions and password state. Its admin profile, feature profile,
 * location and calling-rights profile appear both as scalar IDs and as navigation properties. It
 * also owns collections of e-mail addresses, internal numbers, memberships and fax forwardings.
 * Most options are plain properties without validation attributes; only Login, ScriptPath and
 * FederatedLoginAllowed carry any.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using SWConfigDataSharedLib.Globalization;
using IpPbx.Configuration.Model.DataAnnotations;
using IpPbx.Configuration.Model.Entities;

namespace IpPbx.Configuration.Controller.Model
{
    public class User
    {
        /// <summary>
        /// Only three of the four collections are created here; FaxForwardings stays null on a new
        /// User until it is assigned.
        /// </summary>
        public User()
        {
            this.UserEmailAddresses = new List<UserEmailAddress>();
            this.InternalNumbers = new List<InternalNumber>();
            this.Memberships = new List<Membership>();
        }

        public int UserID { get; set; }
        public string Name { get; set; }
        [Login(false)]
        public string Login { get; set; }
        /// <summary>
        /// These option flags are nullable shorts rather than bools, so each can be unset as well
        /// as zero or nonzero.
        /// </summary>
        public Nullable<short> DefaultFwd { get; set; }
        public Nullable<short> SuppressOwnNumber { get; set; }
        public Nullable<short> DelRedialListOnExit { get; set; }
        public Nullable<short> DelPhoneCallListOnExit { get; set; }
        public Nullable<short> DelPhoneCBListOnExit { get; set; }
        public Nullable<short> SecondCallEnabled { get; set; }
        public Nullable<short> FwdSecCall { get; set; }
        public Nullable<short> EnablePhoneCallList { get; set; }
        public Nullable<short> RedialImmediately { get; set; }
        public string DefaultFwdNum { get; set; }
        public Nullable<int> MaxRedialListLen { get; set; }
        public Nullable<int> MaxPhoneCallListLen { get; set; }
        public string Comment { get; set; }
        public string EMailAddr { get; set; }
        public string ShortName { get; set; }

        /// <summary>
        /// Both length attributes cap ScriptPath at 128 characters; null is allowed since it has no
        /// Required attribute.
        /// </summary>
        [Display(Name = "Script path")]
        [MaxLength(128)]
        [StringLength(128)]
        public string ScriptPath { get; set; }

        public bool Locked { get; set; }
        public Nullable<short> FwdOnBusy { get; set; }
        public Nullable<short> FwdOnNoAnswer { get; set; }
        public string FwdOnBusyNumber { get; set; }
        public string FwdOnNoAnswerNumber { get; set; }
        public Nullable<int> FwdOnNoAnswerTimeout { get; set; }
        public string VoiceMailFile { get; set; }
        public Nullable<int> MaxVoiceMailRecLen { get; set; }
        public int NewVoicemail { get; set; }

        public string ExchangeMailbox { get; set; }
        public string ExchangeMailboxID { get; set; }

        public bool CodecG711 { get; set; }
        public bool CodecG729 { get; set; }
        public bool CodecT38 { get; set; }

        public bool ConferenceUser { get; set; }

        /// <summary>
        /// Each navigation here sits beside a scalar ID below (AdminProfileID, FeatureProfileID,
        /// LocationID); keeping the pair in step is left to the code that sets them.
        /// </summary>
        public virtual AdminProfile AdminProfile { get; set; }
        public virtual FeatureProfile FeatureProfile { get; set; }
        public virtual Location Location { get; set; }

        public Nullable<byte> RecordingCodec { get; set; }

		public bool SIPLoginAllowed { get; set; }
		public byte SIPAuthMode { get; set; }
		public byte LoginDeviceType { get; set; }

		public int ProfileID { get; set; }

        public int LocationID { get; set; }
		public int FeatureProfileID { get; set; }

        public bool WindowsLoginAllowed { get; set; }

		public int AdminProfileID { get; set; }

		/// <summary>
		/// RIEnabled and RIUsePIN are nullable bools, and RIPIN is held as raw bytes rather than a
		/// string.
		/// </summary>
		public Nullable<bool> RIEnabled { get; set; }
		public Nullable<bool> RIUsePIN { get; set; }
		public byte[] RIPIN { get; set; }

		public Nullable<bool> EnableParallelCalls { get; set; }

		public bool MobileExtensionEnabled { get; set; }
		public string NumberMobilePhone { get; set; }

		public bool IpPbxLoginAllowed { get; set; }

		public bool CodecG722 { get; set; }
		public short MediaEncryptionType { get; set; }

		public bool CodecTransparent { get; set; }
		public bool NoSupportOfInitialInvitesWithG711AndT38 { get; set; }
		public bool SupportsFaxmethod3 { get; set; }

		/// <summary>
		/// CodecG711_A_law is a separate flag from CodecG711; with the other codec flags,
		/// CodecPreferenceMode and UseServerDefaultCodecs, it forms the user's codec settings.
		/// </summary>
		public bool CodecG711_A_law { get; set; }
		public short CodecPreferenceMode { get; set; }

		public bool UseServerDefaultCodecs { get; set; }

        public bool RecordingWizard { get; set; }

		/// <summary>
		/// The navigation is named Profile and typed CallingRightsProfile, beside the ProfileID
		/// scalar.
		/// </summary>
		public virtual CallingRightsProfile Profile { get; set; }

		public virtual ICollection<UserEmailAddress> UserEmailAddresses { get; set; }
		public virtual ICollection<InternalNumber> InternalNumbers { get; set; }
		public virtual ICollection<Membership> Memberships { get; set; }
        public virtual ICollection<FaxForwardingConfigEntry> FaxForwardings { get; set; }

        public bool PasswordExpired { get; set; }
        /// <summary>
        /// Despite its name, PasswordPolicyEnabled holds a UserPasswordPolicy value, not a bool.
        /// </summary>
        public UserPasswordPolicy PasswordPolicyEnabled { get; set; }
        public string CertificateThumbprint { get; set; }
		public string LanPhonePin { get; set; }
        public bool LanPhoneAutoLogin { get; set; }

        /// <summary>
        /// Required on a bool always passes, because the value can never be null.
        /// </summary>
        [Required]
        [Display(Name = "Federated login allowed")]
        public bool FederatedLoginAllowed { get; set; }

        public UserAppMode AppMode { get; set; }

        public VoiceTranscriptionEnabled VoiceTranscriptionEnabled { get; set; }
    }
}
