/*
 * Maps ServiceSetting to the ServiceSettings table in a chosen schema, defaulting to dbo. A
 * setting is identified by a four-part key of Service, the Default flag, HostName and Key. Its
 * value is held in nullable string, int or encrypted binary columns, next to a required ValueType
 * and Level. Three properties stay in memory only.
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Entity.ModelConfiguration;

using IpPbx.Configuration.Model.Entities;

namespace IpPbx.Configuration.Controller.Mapping
{
    public class ServiceSettingMap : EntityTypeConfiguration<ServiceSetting>
    {
        public ServiceSettingMap() : this("dbo") { }

        public ServiceSettingMap(string schema)
        {
            // Primary Key
            HasKey(x => new { x.Service, x.Default, x.HostName, x.Key });

            // Property Table Mappings

            ToTable("ServiceSettings", schema);

            // Properties

            Property(x => x.Service)
                .HasColumnName("Service")
                .HasColumnType("nvarchar")
                .IsRequired()
                .HasMaxLength(50)
                .HasDatabaseGeneratedOption(DatabaseGeneratedOption.None);

            Property(x => x.HostName)
                .HasColumnName("HostName")
                .HasColumnType("nvarchar")
                .IsRequired()
                .HasMaxLength(50)
                .HasDatabaseGeneratedOption(DatabaseGeneratedOption.None);

            Property(x => x.Key)
                .HasColumnName("Key")
                .HasColumnType("nvarchar")
                .IsRequired()
                .HasMaxLength(50)
                .HasDatabaseGeneratedOption(DatabaseGeneratedOption.None);
              
            // Default is part of the key, so it is required and never generated. A row with
            // Default true and one with Default false may share the same Service, HostName and
            // Key.
            Property(x => x.Default)
                .HasColumnName("Default")
                .HasColumnType("bit")
                .IsRequired()
                .HasDatabaseGeneratedOption(DatabaseGeneratedOption.None);

            // ValueType is required, while all three value columns below are optional.
            Property(x => x.ValueType)
                .HasColumnName("ValueType")
                .HasColumnType("int")
                .IsRequired();

            Property(x => x.ValueString)
                .HasColumnName("ValueString")
                .HasColumnType("nvarchar")
                .IsOptional()
                .HasMaxLength(250);

            Property(x => x.ValueDword)
                .HasColumnName("ValueDword")
                .HasColumnType("int")
                .IsOptional();

            // varbinary(max) puts no length limit on the encrypted value, unlike ValueString's 250
            // characters.
            Property(x => x.ValueStringEncrypted)
                .HasColumnName("ValueStringEncrypted")
                .HasColumnType("varbinary(max)")
                .IsOptional();

            Property(x => x.Thumbprint)
                .HasColumnName("Thumbprint")
                .HasColumnType("nvarchar")
                .IsOptional()
                .HasMaxLength(80);

            Property(x => x.Level)
                .HasColumnName("Level")
                .HasColumnType("int")
                .IsRequired();

            // Ignored properties have no column, so they are neither stored nor filled from the
            // table.
            Ignore(x => x.ObscureInUI);
            Ignore(x => x.DecryptionSucceeded);
            Ignore(x => x.ErrorMessage);
        }
    }
}
