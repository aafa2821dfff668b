/*
 * Maps the read model LorveniaDeviceInfo onto the LorveniaDeviceInfoView object, by default in the
 * dbo schema, with one entity per DeviceId. Each column gets an explicit name, SQL type,
 * nullability and, for strings, a length, so the model follows the existing columns instead of
 * EF's conventions. Two members are excluded from the mapping and get their values outside EF.
 */
using System.Data.Entity.ModelConfiguration;
using IpPbx.Configuration.Model.Info;

namespace IpPbx.Configuration.Controller.Mapping
{
    /// <summary>
    /// EF mapping of <see cref="LorveniaDeviceInfo"/>.
    /// </summary>
    public class LorveniaDeviceInfoViewMap : EntityTypeConfiguration<LorveniaDeviceInfo>
    {
        /// <summary>
        /// Parameterless form used when no schema is given; it delegates to the schema constructor
        /// with dbo.
        /// </summary>
        public LorveniaDeviceInfoViewMap()
            : this("dbo")
        {
        }

        /// <summary>
        /// The schema argument is passed straight to ToTable, so the same mapping can target the
        /// object in a schema other than dbo.
        /// </summary>
        public LorveniaDeviceInfoViewMap(string schema)
        {
            ToTable("LorveniaDeviceInfoView", schema);

            // The anonymous type with a single member produces a one-column key, equivalent to
            // keying on DeviceId directly; in tracking queries rows sharing a DeviceId resolve to
            // the same entity instance.
            HasKey(x => new { x.DeviceId });

            // DatabaseGeneratedOption.None switches off the convention that treats a single
            // integer key as an identity column, so EF neither expects the store to generate
            // DeviceId nor skips it when writing.
            Property(x => x.DeviceId).HasColumnName("DeviceId").HasColumnType("int").IsRequired().HasDatabaseGeneratedOption(System.ComponentModel.DataAnnotations.Schema.DatabaseGeneratedOption.None);
            Property(x => x.SipUserId).HasColumnName("SipUserId").HasColumnType("nvarchar").IsOptional().HasMaxLength(256);
            Property(x => x.SipDeviceId).HasColumnName("SipDeviceId").HasColumnType("nvarchar").IsOptional().HasMaxLength(128);
            Property(x => x.UserId).HasColumnName("UserId").HasColumnType("int").IsRequired().HasDatabaseGeneratedOption(System.ComponentModel.DataAnnotations.Schema.DatabaseGeneratedOption.None);
            Property(x => x.PhoneID).HasColumnName("PhoneID").HasColumnType("nvarchar").IsOptional().HasMaxLength(20);
            Property(x => x.LorveniaDeviceType).HasColumnName("LorveniaDeviceType").HasColumnType("int").IsRequired().HasDatabaseGeneratedOption(System.ComponentModel.DataAnnotations.Schema.DatabaseGeneratedOption.None);
            Property(x => x.DeviceName).HasColumnName("DeviceName").HasColumnType("nvarchar").IsOptional().HasMaxLength(200);
            Property(x => x.Ipei).HasColumnName("Ipei").HasColumnType("nvarchar").IsOptional().HasMaxLength(15);
            Property(x => x.DectSystemId).HasColumnName("DectSystemId").HasColumnType("int").IsOptional();
            Property(x => x.VendorType).HasColumnName("VendorType").HasColumnType("int").IsRequired().HasDatabaseGeneratedOption(System.ComponentModel.DataAnnotations.Schema.DatabaseGeneratedOption.None);
            // MacAddress is a fixed-length non-Unicode char(17) column, so stored values shorter
            // than 17 characters come back padded with trailing spaces.
            Property(x => x.MacAddress).HasColumnName("MacAddress").HasColumnType("char").IsOptional().IsFixedLength().IsUnicode(false).HasMaxLength(17);
            Property(x => x.DeviceTypeId).HasColumnName("DeviceTypeId").HasColumnType("nvarchar").IsOptional().HasMaxLength(20);
            Property(x => x.LocalProxyAddressEncoded).HasColumnName("LocalProxyAddressEncoded").HasColumnType("nvarchar").IsOptional().HasMaxLength(40);
            Property(x => x.ProvisioningEvent).HasColumnName("ProvisioningEvent").HasColumnType("int").IsOptional();
            Property(x => x.Pin).HasColumnName("Pin").HasColumnType("nvarchar").IsOptional().HasMaxLength(60);
            Property(x => x.CurrentFirmwareVersion).HasColumnName("CurrentFirmwareVersion").HasColumnType("nvarchar").IsOptional().HasMaxLength(16);
            Property(x => x.FirmwareUpdateEnabled).HasColumnName("FirmwareUpdateEnabled").HasColumnType("bit").IsRequired().HasDatabaseGeneratedOption(System.ComponentModel.DataAnnotations.Schema.DatabaseGeneratedOption.None);
            // Name is the only string column marked required, so it is modeled as non-nullable
            // nvarchar(80) while every other text column here allows null.
            Property(x => x.Name).HasColumnName("Name").HasColumnType("nvarchar").IsRequired().HasMaxLength(80).HasDatabaseGeneratedOption(System.ComponentModel.DataAnnotations.Schema.DatabaseGeneratedOption.None);
            // Number, unlike most text columns here, is varchar with IsUnicode(false), so query
            // parameters compared against it are sent as non-Unicode strings.
            Property(x => x.Number).HasColumnName("Number").HasColumnType("varchar").IsOptional().IsUnicode(false).HasMaxLength(30);
            Property(x => x.KeyModule).HasColumnName("KeyModule").HasColumnType("int").IsOptional();
            Property(x => x.ConfiguredKeyModules).HasColumnName("ConfiguredKeyModules").HasColumnType("int").IsOptional();
            Property(x => x.MaxNumberOfKeyModules).HasColumnName("MaxNumberOfKeyModules").HasColumnType("int").IsOptional();
            Property(x => x.SupportedKeyModules).HasColumnName("SupportedKeyModules").HasColumnType("nvarchar").IsOptional().HasMaxLength(60);
            Property(x => x.ActionOnNextConnect).HasColumnName("ActionOnNextConnect").HasColumnType("int").IsRequired().HasDatabaseGeneratedOption(System.ComponentModel.DataAnnotations.Schema.DatabaseGeneratedOption.None);
            Property(x => x.ConfiguredFirmwareVersion).HasColumnName("ConfiguredFirmwareVersion").HasColumnType("nvarchar").IsOptional().HasMaxLength(20);
            Property(x => x.ConfiguredFirmwareUpdateEnabled).HasColumnName("ConfiguredFirmwareUpdateEnabled").HasColumnType("bit").IsOptional();
            // Unassigned and ProvisioningProtocol are required but, unlike their neighbours, set
            // no generated option; as non-key columns they already default to none, so they behave
            // the same way.
            Property(x => x.Unassigned).HasColumnName("Unassigned").HasColumnType("bit").IsRequired();
            Property(x => x.ProvisioningProtocol).HasColumnName("ProvisioningProtocol").HasColumnType("int").IsRequired();
            Property(x => x.OpenVpnConfigState).HasColumnName("OpenVpnConfigState").HasColumnType("int").IsRequired().HasDatabaseGeneratedOption(System.ComponentModel.DataAnnotations.Schema.DatabaseGeneratedOption.None);
            Property(x => x.DectSystemName).HasColumnName("DectSystemName").HasColumnType("nvarchar").IsOptional().HasMaxLength(250);
            Property(x => x.DectSystemMasterMacAddress).HasColumnName("DectSystemMasterMacAddress").HasColumnType("nvarchar").IsOptional().IsFixedLength().IsUnicode(false).HasMaxLength(17);
            Property(x => x.CheckFirmwareOnRegister).HasColumnName("CheckFirmwareOnRegister").HasColumnType("bit").IsRequired().HasDatabaseGeneratedOption(System.ComponentModel.DataAnnotations.Schema.DatabaseGeneratedOption.None);
            Property(x => x.SipUserAgentStringRegEx).HasColumnName("SipUserAgentStringRegEx").HasColumnType("nvarchar").IsOptional().HasMaxLength(200);
            Property(x => x.AddressFormat).HasColumnName("AddressFormat").HasColumnType("int").IsRequired().HasDatabaseGeneratedOption(System.ComponentModel.DataAnnotations.Schema.DatabaseGeneratedOption.None);
            Property(x => x.Sari).HasColumnName("Sari").HasColumnType("nvarchar").IsOptional().HasMaxLength(25);
            Property(x => x.IsSariRequired).HasColumnName("IsSariRequired").HasColumnType("bit").IsOptional();
            Property(x => x.MaxBaseStations).HasColumnName("MaxBaseStations").HasColumnType("int").IsOptional();
            Property(x => x.MaxHandsets).HasColumnName("MaxHandsets").HasColumnType("int").IsOptional();
            Property(x => x.CanBeMixedWith).HasColumnName("CanBeMixedWith").HasColumnType("nvarchar").IsOptional().HasMaxLength(250);
            // Timestamp uses the SQL timestamp store type, whose values the server produces; it is
            // mapped as optional and is not configured as a concurrency token here.
            Property(x => x.Timestamp).HasColumnName("Timestamp").HasColumnType("timestamp").IsOptional();

            // Ignored members have no column and are never loaded or saved by EF; using them
            // inside a LINQ to Entities query fails because they cannot be translated to SQL.
            Ignore(t => t.BaseProvisioningUrl);
            Ignore(t => t.SupportsOpenVpn);
        }
    }
}
