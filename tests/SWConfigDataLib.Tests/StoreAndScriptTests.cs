/*
 * Tests the shared row store and the script file helpers. In the store, removing by one row's key
 * drops every row of that row's data set. The script helpers keep the includes of a file's latest
 * content and judge which scripts may be uploaded.
 */
using System;
using System.Collections.Generic;
using System.Text;
using SWConfigDataLib.Datamanager;
using Xunit;
using static SWConfigDataLib.Tests.Rows;

namespace SWConfigDataLib.Tests
{
    public class StoreAndScriptTests
    {
        [Fact]
        public void ClearingADataSetRemovesAllItsRowsFromTheRowStore()
        {
            var groups = new DataSetGroups();
            var other = new DataSetGroups();
            // first and second share one data set; third is in another.
            Guid first = DataRowStore.Instance.Add(Added(groups)), second = DataRowStore.Instance.Add(Added(groups)), third = DataRowStore.Instance.Add(Added(other));

            DataRowStore.Instance.RemoveDataSet(first);

            Assert.False(DataRowStore.Instance.Contains(second));
            Assert.Same(other, DataRowStore.Instance[third].dataRow.Table.DataSet);
            Assert.Throws<KeyNotFoundException>(() => DataRowStore.Instance[first]);
        }

        private static DataSetGroups.GroupsRow Added(DataSetGroups ds)
        {
            // The row is added to its table so that Table.DataSet leads back to the data set the
            // store removes by.
            DataSetGroups.GroupsRow row = NewGroup(ds);
            ds.Groups.AddGroupsRow(row);
            return row;
        }

        [Fact]
        public void ScriptIncludesAreReplacedAndOnlyCommentScriptsAreUploadable()
        {
            var files = new DataSetFiles();
            DataSetFiles.FilesRow file = files.Files.AddFilesRow(Guid.NewGuid(), "rules.vbs", 1, "CallRouting", 1, 0, false, false, DateTime.UtcNow, false, "", "", false, false, 0, 0, 0, Guid.NewGuid());
            DMFiles.ParseIncludes(file, Encoding.UTF8.GetBytes("' #include \"a.vbs\"\nx = 1\n'#include \"b.vbs\"\n"));
            // Parsing again replaces the include rows, so a.vbs from the first content is gone.
            DMFiles.ParseIncludes(file, Encoding.UTF8.GetBytes("' #include \"b.vbs\"\n"));

            Assert.Equal("b.vbs", Assert.Single(file.GetFileIncludesRows()).IncludedName);
            // Comment lines starting with ' or REM, plus blank lines, make a script with no code,
            // which is uploadable.
            Assert.True(DMFiles.IsUploadableScript("empty.vbs", false, 0, Encoding.UTF8.GetBytes("' nothing\n\nREM here\n")));
            Assert.False(DMFiles.IsUploadableScript("run.lua", false, 0, Encoding.UTF8.GetBytes("-- comment\nos.exit()\n")));
        }
    }
}
