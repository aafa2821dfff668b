namespace IpPbx.Configuration.Controller.Mapping
{
    using System.Data.Entity.ModelConfiguration;
    using Model;
    using Serializer;
   
    
    /// <summary>
    /// EntityTypeConfiguration for UserWidgetConfiguration.
    /// </summary>
    public class UserWidgetConfigurationMap : EntityTypeConfiguration<UserWidgetConfiguration>
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="UserWidgetConfigurationMap"/> class.
        /// </summary>
        public UserWidgetConfigurationMap() : this("dbo")
        {
        }
        /// <summary>
        /// Initializes a new instance of the <see cref="UserWidgetConfigurationMap"/> class.
        /// </summary>
        /// <param name="schema">The schema to use.</param>
        public UserWidgetConfigurationMap(string schema)
        {
            this.ToTable("UserWidgetConfiguration", schema);
            // UserId alone is the key, so each user has at most one widget configuration row.
            HasKey(x => x.UserId);

            // Not generated, so the caller supplies the user id and a second row for the same user
            // collides on the key.
            this.Property(x => x.UserId).HasColumnName(@"UserId").HasColumnType("int").IsRequired().HasDatabaseGeneratedOption(System.ComponentModel.DataAnnotations.Schema.DatabaseGeneratedOption.None);
            // Required, so a user row always carries some JSON text.
            this.Property(x => x.ConfigJson).HasColumnName(@"ConfigJson").HasColumnType("nvarchar(max)").IsRequired();
        }
    }
}
