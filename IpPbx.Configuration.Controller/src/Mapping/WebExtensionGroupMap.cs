namespace IpPbx.Configuration.Controller.Mapping
{
    using System.Data.Entity.ModelConfiguration;
    using Model;
    using Serializer;
   
    
    /// <summary>
    /// EntityTypeConfiguration for WebExtensionGroup.
    /// </summary>
    public class WebExtensionGroupMap : EntityTypeConfiguration<WebExtensionGroup>
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="WebExtensionGroupMap"/> class.
        /// </summary>
        public WebExtensionGroupMap() : this("dbo")
        {
        }
        /// <summary>
        /// Initializes a new instance of the <see cref="WebExtensionGroupMap"/> class.
        /// </summary>
        /// <param name="schema">The schema to use.</param>
        public WebExtensionGroupMap(string schema)
        {
            this.ToTable("WebExtensionGroups", schema);
            // The pair is the key, so a group links to a given web extension at most once; both
            // ids come from the caller.
            HasKey((x)=> new {x.WebExtensionId, x.GroupId });

            // Must match an existing web extension, as the required relationship below makes this
            // the foreign key.
            this.Property(x => x.WebExtensionId).HasColumnName(@"WebExtensionId").HasColumnType("int").IsRequired().HasDatabaseGeneratedOption(System.ComponentModel.DataAnnotations.Schema.DatabaseGeneratedOption.None);
            this.Property(x => x.GroupId).HasColumnName(@"GroupId").HasColumnType("int").IsRequired().HasDatabaseGeneratedOption(System.ComponentModel.DataAnnotations.Schema.DatabaseGeneratedOption.None);
            // Relationships
            this.HasRequired(a => a.WebExtension).WithMany(b => b.WebExtensionGroups).HasForeignKey(c => c.WebExtensionId);
        }
    }
}
