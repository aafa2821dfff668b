/*
 * Checks that the transport enum wrappers write edits back into typed DataSets. A
 * ServerPropertiesGeneral row built in memory is edited through its enum and written back with
 * UpdateDataSet. A ConnectedSites row inserted into the database is loaded, edited through its
 * enum, saved by the data manager and loaded again. Both tests assert that the row count stays the
 * same, so the existing row is changed and none is added.
 */
using System;
using System.Linq;
using RenviLix.Transport.GlobalConfig;
using RenviLix.Transport.IppbxServer;
using SWConfigDataLib.Datamanager;
using Xunit;

namespace RenviLix.Tests
{
    [Collection("database")]
    public class TransportEnumTests
    {
        [Fact]
        public void ServerPropertiesChangedThroughTheirEnumUpdateTheLoadedRow()
        {
            // No data manager fills this table, so the loaded row is made in memory.
            var ds = new DataSetGlobalConfig();
            var row = ds.ServerPropertiesGeneral.NewServerPropertiesGeneralRow();
            row.EntryID = 1;
            row.NumberRangeStart = "100";
            row.NumberRangeEnd = "199";
            row.LCREnabled = false;
            row.LogCDRMode = 0;
            row.VoicemailRetrievalDefaultSSL = false;
            row.LoginDeviceType = 0;
            row.HiddenCDRNumberDigits = 0;
            ds.ServerPropertiesGeneral.AddServerPropertiesGeneralRow(row);
            // AcceptChanges marks the row Unchanged, so the enum's write is the only pending
            // change.
            ds.AcceptChanges();

            var properties = new TServerPropertiesGeneralEnum(ds);
            // Index 0 is the row added above, the only one in the table.
            properties.ServerPropertiesGeneralEntries[0].m_NumberRangeEnd = "299";
            properties.UpdateDataSet(ref ds);

            Assert.Equal(1, ds.ServerPropertiesGeneral.Count);
            // The value is read from the original row object, showing that the update changed that
            // row in place.
            Assert.Equal("299", row.NumberRangeEnd);
        }

        [Fact]
        public void ConnectedSiteChangedThroughItsEnumUpdatesItsStoredRow()
        {
            // A fresh GUID keeps this site apart from rows that other tests in the collection
            // leave behind.
            string site = Guid.NewGuid().ToString();
            Database.Execute("INSERT INTO ConnectedSites (SiteGUID, SIPRealm, LastConfirmation, MasterServer, StandbyServer) VALUES (@p0, 'branch.example', '2024-01-01 00:00:00', 'master', '')", site);
            var dm = new DMSyncManager();
            var ds = new DataSetSyncManager();
            dm.fillDataSetWithConnectedSites(ds, 0, false, true, false);
            int sites = ds.ConnectedSites.Count;

            var enm = new TConnectedSiteEnum(ds);
            enm.ConnectedSitesEntries.Single(e => e.m_SiteGUID == new Guid(site)).m_SIPRealm = "west.example";
            enm.UpdateDataSet(ref ds);
            // The enum's UpdateDataSet changes only the DataSet; the data manager's UpdateDataSet
            // writes it to the database, and the second fill reads it back.
            dm.UpdateDataSet(ds);

            var stored = new DataSetSyncManager();
            dm.fillDataSetWithConnectedSites(stored, 0, false, true, false);
            Assert.Equal(sites, stored.ConnectedSites.Count);
            Assert.Equal("west.example", stored.ConnectedSites.Single(r => r.SiteGUID == new Guid(site)).SIPRealm);
        }
    }
}
