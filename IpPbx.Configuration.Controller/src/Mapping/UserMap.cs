/*
 * Configures how Entity Framework 6 maps the User entity onto the Users table: the key, which text
 * columns are required or length-limited, and the column name for each property. All of the work
 * happens in the constructor through fluent calls on the inherited EntityTypeConfiguration, which
 * records the settings and takes effect only once an instance is added to a DbModelBuilder's
 * configurations. Length limits shape the generated schema and are checked by EF's save-time
 * validation, so an over-long value makes SaveChanges fail instead of being cut short. Most column
 * names repeat the property name, with one exception.
 */
using IpPbx.Configuration.Controller.Model;
using System.Data.Entity.ModelConfiguration;

namespace IpPbx.Configuration.Controller.Mapping
{
    /// <summary>
    /// Holds no state of its own; every rule is registered on the base class while the constructor
    /// runs, so each new instance carries the full mapping.
    /// </summary>
    public class UserMap : EntityTypeConfiguration<User>
    {
        /// <summary>
        /// Calls for the same property accumulate, so Name gets IsRequired and HasMaxLength here
        /// and its column name further down; splitting them this way does not change the resulting
        /// mapping.
        /// </summary>
        public UserMap()
        {
            // Primary Key
            HasKey(t => t.UserID);

            // Properties
            Property(t => t.Name).IsRequired().HasMaxLength(80);

            // Login gets a length cap but no IsRequired, so as a string it stays nullable by EF
            // convention, unlike Name.
            Property(t => t.Login).HasMaxLength(80);

            // Forwarding numbers share a 30-character cap, as do FwdOnBusyNumber and
            // FwdOnNoAnswerNumber below; a 31-character number fails validation on save.
            Property(t => t.DefaultFwdNum).HasMaxLength(30);

            Property(t => t.Comment).HasMaxLength(256);

            Property(t => t.EMailAddr).HasMaxLength(128);

            // At 8 characters this is the tightest text limit in the map, so a 9-character short
            // name is rejected on save.
            Property(t => t.ShortName).HasMaxLength(8);

            Property(t => t.FwdOnBusyNumber).HasMaxLength(30);

            Property(t => t.FwdOnNoAnswerNumber).HasMaxLength(30);

            Property(t => t.VoiceMailFile).HasMaxLength(512);

            Property(t => t.ExchangeMailbox).HasMaxLength(80);

            Property(t => t.ExchangeMailboxID).HasMaxLength(256);

            Property(t => t.RIPIN).HasMaxLength(256);

            Property(t => t.NumberMobilePhone).HasMaxLength(128);

            Property(t => t.CertificateThumbprint).HasMaxLength(256);

            // Capped at 16 characters, the next shortest limit after ShortName.
            Property(t => t.LanPhonePin).HasMaxLength(16);

            // Table & Column Mappings
            ToTable("Users");

            // Each HasColumnName from here on repeats the property name, which EF would pick
            // anyway; stating it keeps the column fixed if a property is later renamed in the
            // model class.
            Property(t => t.UserID).HasColumnName("UserID");
            Property(t => t.Name).HasColumnName("Name");
            Property(t => t.Login).HasColumnName("Login");
            Property(t => t.DefaultFwd).HasColumnName("DefaultFwd");
            Property(t => t.SuppressOwnNumber).HasColumnName("SuppressOwnNumber");
            Property(t => t.DelRedialListOnExit).HasColumnName("DelRedialListOnExit");
            Property(t => t.DelPhoneCallListOnExit).HasColumnName("DelPhoneCallListOnExit");
            Property(t => t.DelPhoneCBListOnExit).HasColumnName("DelPhoneCBListOnExit");
            Property(t => t.SecondCallEnabled).HasColumnName("SecondCallEnabled");
            Property(t => t.FwdSecCall).HasColumnName("FwdSecCall");
            Property(t => t.EnablePhoneCallList).HasColumnName("EnablePhoneCallList");
            Property(t => t.RedialImmediately).HasColumnName("RedialImmediately");
            Property(t => t.DefaultFwdNum).HasColumnName("DefaultFwdNum");
            Property(t => t.MaxRedialListLen).HasColumnName("MaxRedialListLen");
            Property(t => t.MaxPhoneCallListLen).HasColumnName("MaxPhoneCallListLen");
            Property(t => t.Comment).HasColumnName("Comment");
            Property(t => t.EMailAddr).HasColumnName("EMailAddr");
            Property(t => t.ShortName).HasColumnName("ShortName");
            Property(t => t.Locked).HasColumnName("Locked");
            Property(t => t.FwdOnBusy).HasColumnName("FwdOnBusy");
            Property(t => t.FwdOnNoAnswer).HasColumnName("FwdOnNoAnswer");
            Property(t => t.FwdOnBusyNumber).HasColumnName("FwdOnBusyNumber");
            Property(t => t.FwdOnNoAnswerNumber).HasColumnName("FwdOnNoAnswerNumber");
            Property(t => t.FwdOnNoAnswerTimeout).HasColumnName("FwdOnNoAnswerTimeout");
            Property(t => t.VoiceMailFile).HasColumnName("VoiceMailFile");
            Property(t => t.MaxVoiceMailRecLen).HasColumnName("MaxVoiceMailRecLen");
            Property(t => t.NewVoicemail).HasColumnName("NewVoicemail");
            Property(t => t.ExchangeMailbox).HasColumnName("ExchangeMailbox");
            Property(t => t.ExchangeMailboxID).HasColumnName("ExchangeMailboxID");
            Property(t => t.CodecG711).HasColumnName("CodecG711");
            Property(t => t.CodecG729).HasColumnName("CodecG729");
            Property(t => t.CodecT38).HasColumnName("CodecT38");
            Property(t => t.ConferenceUser).HasColumnName("ConferenceUser");
            Property(t => t.RecordingCodec).HasColumnName("RecordingCodec");
            Property(t => t.SIPLoginAllowed).HasColumnName("SIPLoginAllowed");
            Property(t => t.SIPAuthMode).HasColumnName("SIPAuthMode");
            Property(t => t.LoginDeviceType).HasColumnName("LoginDeviceType");
            Property(t => t.ProfileID).HasColumnName("ProfileID");
            Property(t => t.LocationID).HasColumnName("LocationID");
            Property(t => t.FeatureProfileID).HasColumnName("FeatureProfileID");
            Property(t => t.WindowsLoginAllowed).HasColumnName("WindowsLoginAllowed");
            Property(t => t.AdminProfileID).HasColumnName("AdminProfileID");
            Property(t => t.RIEnabled).HasColumnName("RIEnabled");
            Property(t => t.RIUsePIN).HasColumnName("RIUsePIN");
            Property(t => t.RIPIN).HasColumnName("RIPIN");
            Property(t => t.EnableParallelCalls).HasColumnName("EnableParallelCalls");
            Property(t => t.MobileExtensionEnabled).HasColumnName("MobileExtensionEnabled");
            Property(t => t.NumberMobilePhone).HasColumnName("NumberMobilePhone");
            Property(t => t.IpPbxLoginAllowed).HasColumnName("IpPbxLoginAllowed");
            Property(t => t.CodecG722).HasColumnName("CodecG722");
            Property(t => t.MediaEncryptionType).HasColumnName("MediaEncryptionType");
            Property(t => t.CodecTransparent).HasColumnName("CodecTransparent");
            Property(t => t.NoSupportOfInitialInvitesWithG711AndT38).HasColumnName("NoSupportOfInitialInvitesWithG711AndT38");
            Property(t => t.SupportsFaxmethod3).HasColumnName("SupportsFaxmethod3");
            Property(t => t.CodecG711_A_law).HasColumnName("CodecG711_A_law");
            Property(t => t.CodecPreferenceMode).HasColumnName("CodecPreferenceMode");
            Property(t => t.UseServerDefaultCodecs).HasColumnName("UseServerDefaultCodecs");
            Property(t => t.RecordingWizard).HasColumnName("RecordingWizard");
            Property(t => t.PasswordExpired).HasColumnName("PasswordExpired");
            Property(t => t.PasswordPolicyEnabled).HasColumnName("PasswordPolicyEnabled");
            Property(t => t.CertificateThumbprint).HasColumnName("CertificateThumbprint");
            Property(t => t.LanPhonePin).HasColumnName("LanPhonePin");
            // The one name that differs: LanPhoneAutoLogin reads and writes the AutoLogin column,
            // so renaming either side means changing this line as well.
            Property(t => t.LanPhoneAutoLogin).HasColumnName("AutoLogin");

            // From here each property is set up in a single chain; HasColumnType nvarchar together
            // with HasMaxLength(128) yields nvarchar(128), and IsOptional lets the column hold
            // NULL.
            Property(x => x.ScriptPath) //nvarchar(128) NULL
                .HasColumnName("ScriptPath")
                .HasColumnType("nvarchar")
                .IsOptional()
                .HasMaxLength(128);

            // IsRequired makes this a NOT NULL bit column.
            Property(x => x.FederatedLoginAllowed) //bit NOT NULL
                .HasColumnName("FederatedLoginAllowed")
                .HasColumnType("bit")
                .IsRequired();

            Property(x => x.AppMode) //int NOT NULL
                .HasColumnName("AppMode")
                .HasColumnType("int")
                .IsRequired();

            // Typed int rather than bit, so the entity property must be a type EF can map to int,
            // otherwise building the model fails.
            Property(x => x.VoiceTranscriptionEnabled) //int NOT NULL
                .HasColumnName("VoiceTranscriptionEnabled")
                .HasColumnType("int")
                .IsRequired();
        }
    }
}
