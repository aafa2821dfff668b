/*
 * Maps the PhoneSetting entity to its table with Entity Framework fluent configuration. Each row
 * holds a phone type, ringing-tone and volume values, labeling flags, timestamps and contrast
 * values. The parameterless constructor passes "dbo" to the schema constructor, which sets every
 * column name, SQL type and nullability. The tone, volume and flag columns are optional and may
 * hold NULL, while the maximum key count and the contrast values are required ints.
 */
using System.Data.Entity;
using System.Data.Entity.ModelConfiguration; 
using IpPbx.Configuration.Controller;
using IpPbx.Configuration.Controller.Model;
using IpPbx.Web.Model.Mapping;
using System.ComponentModel.DataAnnotations.Schema;

namespace IpPbx.Configuration.Controller.Mapping
{
    /// <summary>
    /// "PhoneSetting" Table mapping
    /// </summary>
    public class PhoneSettingMap : EntityTypeConfiguration<PhoneSetting>
    {
        /// <summary>
        /// Defaults to the "dbo" schema.
        /// </summary>
        public PhoneSettingMap() : this("dbo") { }

        public PhoneSettingMap(string schema)
        {
            ToTable("PhoneSetting", schema);
            HasKey(x => x.PhoneSettingId);
            // Identity key generated by the database and read back after insert.
            Property(x => x.PhoneSettingId)
                .HasColumnName("PhoneSettingID")
                .HasColumnType("int")
                .IsRequired()
                .HasDatabaseGeneratedOption(DatabaseGeneratedOption.Identity);
            Property(x => x.UserId)
                .HasColumnName("UserID")
                .HasColumnType("int")
                .IsRequired();
            // PhoneType is required text of at most 50 characters; EF validation rejects a null or
            // longer value on SaveChanges.
            Property(x => x.PhoneType)
                .HasColumnName("PhoneType")
                .HasColumnType("nvarchar")
                .IsRequired()
                .HasMaxLength(50);
            // From here through SelfLabelingFlags, every column is an optional int, mapped to a
            // nullable SQL int.
            Property(x => x.RingingToneInternal)
                .HasColumnName("RingingToneInternal")
                .HasColumnType("int")
                .IsOptional();
            Property(x => x.VolumeOfRingingToneInternal)
                .HasColumnName("VolumeOfRingingToneInternal")
                .HasColumnType("int")
                .IsOptional();
            Property(x => x.RingingToneExternal)
                .HasColumnName("RingingToneExternal")
                .HasColumnType("int")
                .IsOptional();
            Property(x => x.VolumeOfRingingToneExternal)
                .HasColumnName("VolumeOfRingingToneExternal")
                .HasColumnType("int")
                .IsOptional();
            Property(x => x.VolumeOfHandsfreeSpeaker)
                .HasColumnName("VolumeOfHandsfreeSpeaker")
                .HasColumnType("int")
                .IsOptional();
            Property(x => x.VolumeOfHandsetSpeaker)
                .HasColumnName("VolumeOfHandsetSpeaker")
                .HasColumnType("int")
                .IsOptional();
            Property(x => x.VolumeOfHeadsetSpeaker)
                .HasColumnName("VolumeOfHeadsetSpeaker")
                .HasColumnType("int")
                .IsOptional();
            Property(x => x.VolumeOfHandsfreeMicrophone)
                .HasColumnName("VolumeOfHandsfreeMicrophone")
                .HasColumnType("int")
                .IsOptional();
            Property(x => x.SelfLabelingFlags)
                .HasColumnName("SelfLabelingFlags")
                .HasColumnType("int")
                .IsOptional();
            // Created and Updated are required, while Imported may be NULL.
            Property(x => x.Created)
                .HasColumnName("Created")
                .HasColumnType("datetime")
                .IsRequired();
            Property(x => x.Updated)
                .HasColumnName("Updated")
                .HasColumnType("datetime")
                .IsRequired();
            Property(x => x.Imported)
                .HasColumnName("Imported")
                .HasColumnType("datetime")
                .IsOptional();
            // The remaining columns, from MaxProgKeyCount to OptionLabelContrastValue4, are NOT
            // NULL ints.
            Property(x => x.MaxProgKeyCount)
                .HasColumnName("MaxProgKeyCount")
                .HasColumnType("int")
                .IsRequired();
            Property(x => x.LcdContrastValue)
                .HasColumnName("LcdContrastValue")
                .HasColumnType("int")
                .IsRequired();
            Property(x => x.LabelContrastValue)
                .HasColumnName("LabelContrastValue")
                .HasColumnType("int")
                .IsRequired();
            // The four option-label contrast values are separate columns numbered 1 to 4 rather
            // than a child table, so adding a fifth needs a new property and a new column.
            Property(x => x.OptionLabelContrastValue1)
                .HasColumnName("OptionLabelContrastValue1")
                .HasColumnType("int")
                .IsRequired();
            Property(x => x.OptionLabelContrastValue2)
                .HasColumnName("OptionLabelContrastValue2")
                .HasColumnType("int")
                .IsRequired();
            Property(x => x.OptionLabelContrastValue3)
                .HasColumnName("OptionLabelContrastValue3")
                .HasColumnType("int")
                .IsRequired();
            Property(x => x.OptionLabelContrastValue4)
                .HasColumnName("OptionLabelContrastValue4")
                .HasColumnType("int")
                .IsRequired();
        }
    }
}
