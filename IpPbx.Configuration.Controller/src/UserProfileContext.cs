/*
 * Maps per-user client settings: client user data keys and key-value lists, callback-on-busy
 * lists, default calling and forwarding settings, and name key, number history, tab, hot key, line
 * key and URL key lists. It also maps phone settings with PhoneSettingProgKey entries, ringing
 * sounds and special relations. Most of these come as a list set plus an entry or item set, and
 * OnModelCreating registers their mapping classes side by side. As in the other contexts, the
 * connection is owned and disposed with the context, initialization is off, and every loaded
 * entity goes through DateTimeKindAttribute.Apply.
 */
using System.Data.Common;
using IpPbx.Configuration.Controller.Mapping;
using IpPbx.Configuration.Controller.Model;
using IpPbx.Configuration.Model.DataAnnotations;
using IpPbx.Web.Model.DataAnotations;
using System.Data.Entity;

namespace IpPbx.Configuration.Controller
{
    public class UserProfileContext : DbContext
    {
        /// <summary>
        /// Disables initialization, so the profile tables must already exist in the database.
        /// </summary>
        static UserProfileContext()
        {
            Database.SetInitializer<UserProfileContext>(null);
        }

        /// <summary>
        /// The true argument hands the connection's lifetime to the context.
        /// </summary>
        public UserProfileContext(DbConnection connection)
            : base(connection, true)
        {
            ( (System.Data.Entity.Infrastructure.IObjectContextAdapter) this ).ObjectContext.ObjectMaterialized +=
                ( sender, e ) => DateTimeKindAttribute.Apply( e.Entity );
        }

        /// <summary>
        /// Property names here differ from the entity type names; for example, Keys holds
        /// ClientUserDataKey and KeyValuePairs holds ClientUserDataListEntry, and queries go
        /// through these property names.
        /// </summary>
        public DbSet<ClientUserDataKey> Keys { get; set; }
        public DbSet<ClientUserDataList> KeyValuePairLists { get; set; }
        public DbSet<ClientUserDataListEntry> KeyValuePairs { get; set; }

        public DbSet<CallbackOnBusyList> CallbackOnBusyLists { get; set; }
        public DbSet<CallbackOnBusyItem> CallbackOnBusyItems { get; set; }
        public DbSet<UserDefaultCallingInternal> UserDefaultCallingInternals { get; set; }
        /// <summary>
        /// The map registered for forwarding is named UserForwardingViewMap rather than after
        /// UserForwardingConfig, so look for it under that name.
        /// </summary>
        public DbSet<UserForwardingConfig> UserForwardingConfigs { get; set; }

        public DbSet<NameKeyList> NameKeyLists { get; set; }
        public DbSet<NameKeyListEntry> NameKeyEntries { get; set; }

        public DbSet<NumberHistoryList> NumberHistoryLists { get; set; }
        public DbSet<NumberHistoryListEntry> NumberHistoryEntries { get; set; }

        public DbSet<TabList> TabLists { get; set; }
        public DbSet<Tab> Tabs { get; set; }

        public DbSet<HotKeyList> HotKeyLists { get; set; }
        public DbSet<HotKeyListEntry> HotKeyListEntries { get; set; }

        public DbSet<PhoneSetting> PhoneSettings { get; set; }
        public DbSet<PhoneSettingProgKey> PhoneSettingProgKeys { get; set; }

        public DbSet<LineKeyList> LineKeyLists { get; set; }
        public DbSet<LineKeyListEntry> LineKeyListEntries { get; set; }

        public DbSet<UrlKeyList> UrlKeyLists { get; set; }
        public DbSet<UrlKeyListEntry> UrlKeyListEntries { get; set; }

        public DbSet<RingingSoundSetting> RingingSounds { get; set; }
        public DbSet<RingingSoundSettingList> RingingSoundList { get; set; }

        public DbSet<SpecialRelation> SpecialRelations { get; set; }
        public DbSet<SpecialRelationList> SpecialRelationLists { get; set; }

        /// <summary>
        /// Runs when the model is first built for this context type, and the model is then cached
        /// for the process; each list type and its entry type are registered next to each other.
        /// </summary>
        protected override void OnModelCreating(DbModelBuilder modelBuilder)
        {
            modelBuilder.Configurations.Add(new CallbackOnBusyListMap());
            modelBuilder.Configurations.Add(new CallbackOnBusyItemMap());

            modelBuilder.Configurations.Add(new ClientUserDataKeyMap());
            modelBuilder.Configurations.Add(new ClientUserDataListEntryMap());
            modelBuilder.Configurations.Add(new ClientUserDataListMap());

            modelBuilder.Configurations.Add(new UserDefaultCallingInternalMap());
            modelBuilder.Configurations.Add(new UserForwardingViewMap());

            modelBuilder.Configurations.Add(new NameKeyListEntryMap());
            modelBuilder.Configurations.Add(new NameKeyListMap());

            modelBuilder.Configurations.Add(new NumberHistoryListEntryMap());
            modelBuilder.Configurations.Add(new NumberHistoryListMap());
            
            modelBuilder.Configurations.Add(new TabListMap());
            modelBuilder.Configurations.Add(new TabMap());

            modelBuilder.Configurations.Add(new HotKeyListMap());
            modelBuilder.Configurations.Add(new HotKeyListEntryMap());

            modelBuilder.Configurations.Add(new PhoneSettingMap());
            modelBuilder.Configurations.Add(new PhoneSettingProgKeyMap());

            modelBuilder.Configurations.Add(new LineKeyListMap());
            modelBuilder.Configurations.Add(new LineKeyListEntryMap());

            modelBuilder.Configurations.Add(new UrlKeyListEntryMap());
            modelBuilder.Configurations.Add(new UrlKeyListMap());

            modelBuilder.Configurations.Add(new RingingSoundSettingMap());
            modelBuilder.Configurations.Add(new RingingSoundSettingListMap());

            modelBuilder.Configurations.Add(new SpecialRelationMap());
            modelBuilder.Configurations.Add(new SpecialRelationListMap());
        }
    }
}
