namespace IpPbx.Configuration.Controller.Mapping
{
    using System.Data.Entity.ModelConfiguration;
    using Model;
    using Serializer;
   
    
    /// <summary>
    /// EntityTypeConfiguration for WebExtension.
    /// </summary>
    public class WebExtensionMap : EntityTypeConfiguration<WebExtension>
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="WebExtensionMap"/> class.
        /// </summary>
        public WebExtensionMap() : this("dbo")
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="WebExtensionMap"/> class.
        /// </summary>
        /// <param name="schema">The schema to use.</param>
        public WebExtensionMap(string schema)
        {
            this.ToTable("WebExtensions", schema);
            // Single identity key; the database assigns it on insert, so any value set beforehand
            // is not stored.
            HasKey(x => x.WebExtensionId);

            this.Property(x => x.WebExtensionId).HasColumnName(@"WebExtensionId").HasColumnType("int").IsRequired().HasDatabaseGeneratedOption(System.ComponentModel.DataAnnotations.Schema.DatabaseGeneratedOption.Identity);
            // Name and description are required, so a null fails validation on save rather than
            // storing an empty column.
            this.Property(x => x.Name).HasColumnName(@"Name").HasColumnType("nvarchar").IsRequired().HasMaxLength(120);
            this.Property(x => x.Description).HasColumnName(@"Description").HasColumnType("nvarchar").IsRequired().HasMaxLength(255);
            // Content has no length limit, unlike the bounded name and description above.
            this.Property(x => x.Content).HasColumnName(@"Content").HasColumnType("nvarchar(max)").IsRequired();
        }
    }
}
