using System.Data.Entity.ModelConfiguration;
using IpPbx.Configuration.Model.Entities;

namespace IpPbx.Configuration.Controller.Mapping
{
	/// <summary>
	/// UserLorveniaDevice mapping config that is used for EF code first generation
	/// </summary>
	public class UserLorveniaDeviceMap : EntityTypeConfiguration<UserLorveniaDevice>
	{
		/// <summary>
		/// UserLorveniaDeviceMap mapping configuration constructor 
		/// </summary>	
		public UserLorveniaDeviceMap()
			: this("dbo")
		{

		}
		/// <summary>
		/// UserLorveniaDeviceMap mapping configuration constructor 
		/// </summary>	
		/// <param name="schema">Database schema name</param>
		public UserLorveniaDeviceMap(string schema)
		{
			// ToTable 
			ToTable("UserLorveniaDevice", schema);
			// Primary Key
			this.HasKey(t => t.Id);

			// Table & Column Mappings
			// Properties
			// Id - int identity(1,1) NOT NULL 
			Property(t => t.Id)
				.HasColumnName("Id")
			       .HasColumnType("int")
			       .IsRequired()
				.HasDatabaseGeneratedOption(System.ComponentModel.DataAnnotations.Schema.DatabaseGeneratedOption.Identity);
			// UserID - int NOT NULL 
			Property(t => t.UserID)
				.HasColumnName("UserID")
			       .HasColumnType("int")
			       .IsRequired();
			// VendorType - int NOT NULL 
			Property(t => t.VendorType)
				.HasColumnName("VendorType")
			       .HasColumnType("int")
			       .IsRequired();
			// DeviceType - int NOT NULL 
			Property(t => t.DeviceType)
				.HasColumnName("DeviceType")
			       .HasColumnType("int")
			       .IsRequired();
			// MacAddress - char NULL 
			Property(t => t.MacAddress)
				.HasColumnName("MacAddress")
			       .HasColumnType("char")
			       .IsOptional()
				.IsFixedLength()
				.IsUnicode(false)
				.HasMaxLength(17);
			// Pin - nvarchar NULL 
			Property(t => t.Pin)
				.HasColumnName("Pin")
			       .HasColumnType("nvarchar")
			       .IsOptional()
				.HasMaxLength(60);
			// PinRetries - int NULL 
			Property(t => t.PinRetries)
				.HasColumnName("PinRetries")
			       .HasColumnType("int")
				.IsOptional();
			// PhoneID - nvarchar NULL 
			Property(t => t.PhoneID)
				.HasColumnName("PhoneID")
			       .HasColumnType("nvarchar")
			       .IsOptional()
				.HasMaxLength(20);
			// ProvisioningProtocol - int NOT NULL 
			Property(t => t.ProvisioningProtocol)
				.HasColumnName("ProvisioningProtocol")
			       .HasColumnType("int")
			       .IsRequired();
			// LastKeyModification - datetime NULL 
			Property(t => t.LastKeyModification)
				.HasColumnName("LastKeyModification")
			       .HasColumnType("datetime")
				.IsOptional();
			// LastKeyDeployment - datetime NULL 
			Property(t => t.LastKeyDeployment)
				.HasColumnName("LastKeyDeployment")
			       .HasColumnType("datetime")
				.IsOptional();
			// CurrentFirmwareVersion - nvarchar NULL 
			Property(t => t.CurrentFirmwareVersion)
				.HasColumnName("CurrentFirmwareVersion")
			       .HasColumnType("nvarchar")
			       .IsOptional()
				.HasMaxLength(16);
			// FirmwareUpdateEnabled - bit NOT NULL 
			Property(t => t.FirmwareUpdateEnabled)
				.HasColumnName("FirmwareUpdateEnabled")
			       .HasColumnType("bit")
			       .IsRequired();
			// LocalProxyAddress - nvarchar NULL 
			Property(t => t.LocalProxyAddress)
				.HasColumnName("LocalProxyAddress")
			       .HasColumnType("nvarchar")
			       .IsOptional()
				.HasMaxLength(40);
			// ProvisioningEvent - int NULL 
			Property(t => t.ProvisioningEvent)
				.HasColumnName("ProvisioningEvent")
			       .HasColumnType("int")
				.IsOptional();
			// Timestamp - timestamp NOT NULL 
			Property(t => t.Timestamp)
				.HasColumnName("Timestamp")
			       .HasColumnType("timestamp")
			       .IsFixedLength()
				.HasMaxLength(8)
				.IsRowVersion();
			// ActionOnNextConnect - int NOT NULL 
			Property(t => t.ActionOnNextConnect)
				.HasColumnName("ActionOnNextConnect")
			       .HasColumnType("int")
			       .IsRequired();
			// KeyModule - int NULL 
			Property(t => t.KeyModule) 
				.HasColumnName("KeyModule")
			       .HasColumnType("int")
				.IsOptional();
			// ConfiguredKeyModules - int NULL 
			Property(t => t.ConfiguredKeyModules)
				.HasColumnName("ConfiguredKeyModules")
			       .HasColumnType("int")
				.IsOptional();
            // MaxNumberOfKeyModules - int NULL 
            Property(t => t.MaxNumberOfKeyModules)
				.HasColumnName("MaxNumberOfKeyModules")
			       .HasColumnType("int")
				.IsOptional();
			// SupportedKeyModules - nvarchar NULL 
			Property(t => t.SupportedKeyModules)
				.HasColumnName("SupportedKeyModules")
			       .HasColumnType("nvarchar")
			       .IsOptional()
				.HasMaxLength(60);
			// Ipei - nvarchar NULL 
			Property(t => t.Ipei)
				.HasColumnName("Ipei")
			       .HasColumnType("nvarchar")
			       .IsOptional()
				.HasMaxLength(15);
			// DectSystemId - int NULL 
			Property(t => t.DectSystemId)
				.HasColumnName("DectSystemId")
			       .HasColumnType("int")
				.IsOptional();
			// Name - nvarchar NULL 
			Property(t => t.Name)
				.HasColumnName("Name")
			       .HasColumnType("nvarchar")
			       .IsOptional()
				.HasMaxLength(200);
			// CheckFirmwareOnRegister - bit NOT NULL 
			Property(t => t.CheckFirmwareOnRegister)
				.HasColumnName("CheckFirmwareOnRegister")
			       .HasColumnType("bit")
			       .IsRequired();
			// SipUserAgentStringRegEx - nvarchar NULL 
			Property(t => t.SipUserAgentStringRegEx)
				.HasColumnName("SipUserAgentStringRegEx")
			       .HasColumnType("nvarchar")
			       .IsOptional()
				.HasMaxLength(200);
			// OpenVpnDeviceCertThumbprint - nvarchar NULL 
			Property(t => t.OpenVpnDeviceCertThumbprint)
				.HasColumnName("OpenVpnDeviceCertThumbprint")
			       .HasColumnType("nvarchar")
			       .IsOptional()
				.HasMaxLength(256);
			// OpenVpnConfigState - int NOT NULL 
			Property(t => t.OpenVpnConfigState)
				.HasColumnName("OpenVpnConfigState")
			       .HasColumnType("int")
			       .IsRequired();
			// VelvodexRpsState - int NOT NULL 
			Property(t => t.VelvodexRpsState)
				.HasColumnName("VelvodexRpsState")
			       .HasColumnType("int")
			       .IsRequired();
		}
	}
}
