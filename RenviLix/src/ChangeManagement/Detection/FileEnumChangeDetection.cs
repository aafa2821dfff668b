/*
 * Records whether a call routing script file was added, removed or changed by comparing an
 * optional snapshot taken at construction with an optional current row. A null on one side marks
 * an addition or a removal; both present marks a change. Script files whose names end in .vbs or
 * .lua also raise a ScriptFiles notification through ChangeManager. The change log is written at
 * the end of every DetectChanges call.
 */
using System;
using SWConfigDataLib.Datamanager.Extensions;
using RenviLix.ChangeManagement.Logging;
using RenviLix.Transport;

// ReSharper disable once CheckNamespace
namespace RenviLix.ChangeManagement.Detection
{
    public class FileEnumChangeDetection
    {
        /// <summary>
        /// Null when constructed without a row. It is never replaced afterwards, so every
        /// DetectChanges call compares against the file as it was at construction.
        /// </summary>
        private TFile origConfig;

        private FileChangeLog changeLog;

        public FileEnumChangeDetection() : this(new FileChangeLog(), null)
        {
        }

        public FileEnumChangeDetection(FileChangeLog changeLog) : this(changeLog, null)
        {
        }

        public FileEnumChangeDetection(SWConfigDataLib.Datamanager.DataSetFiles.FilesRow row)
        {
            changeLog = new FileChangeLog();
            if (row != null)
            {
              origConfig = getConfig(row);
            }
            else
            {
                origConfig = null;
            }
        }

        public FileEnumChangeDetection(FileChangeLog changeLog, SWConfigDataLib.Datamanager.DataSetFiles.FilesRow row)
        {
            this.changeLog = changeLog;

            if (row != null)
            {
                origConfig = getConfig(row);
            }
            else
            {
                origConfig = null;
            }
        }

        public void DetectChanges(SWConfigDataLib.Datamanager.DataSetFiles.FilesRow row)
        {
            // If both sides are null, nothing is logged but the change log is still written.
            // Example: a snapshot named "route.LUA" and a null row give a lower-cased name ending
            // in .lua, so ScriptFiles is notified and then the removal is logged.
            if (origConfig == null && row != null)
            {
                if (row.IsCallRoutingScriptFile())
                {
                    if (row.Name.ToLower().EndsWith(".vbs") || row.Name.ToLower().EndsWith(".lua"))
                    {
                        ChangeManager.NotifyChanged(SubscriptionType.ScriptFiles, -1, false, false);
                    }
                    changeLog.LogScriptAdded(getConfig(row));
                }
            }
            else if (origConfig != null && row == null)
            {
                if (origConfig.Category.IsCallRoutingScriptFile())
                {
                    if (origConfig.Name.ToLower().EndsWith(".vbs") || origConfig.Name.ToLower().EndsWith(".lua"))
                    {
                        ChangeManager.NotifyChanged(SubscriptionType.ScriptFiles, -1, false, false);
                    }
                    changeLog.LogScriptFileRemoved(origConfig);
                }
            }
            else if (origConfig != null && row != null && row.IsCallRoutingScriptFile())
            {
                if (row.Name.ToLower().EndsWith(".vbs") || row.Name.ToLower().EndsWith(".lua"))
                {
                    ChangeManager.NotifyChanged(SubscriptionType.ScriptFiles, -1, false, false);
                }
                changeLog.LogScriptFileChanged(origConfig);
            }

            changeLog.WriteChangeLog();
        }


        internal static TFile getConfig(SWConfigDataLib.Datamanager.DataSetFiles.FilesRow row)
        {
            var tConfig = new TFile();
            applyFileConfig(tConfig, row);
            return tConfig;
        }

        private static void applyFileConfig(TFile config, SWConfigDataLib.Datamanager.DataSetFiles.FilesRow row)
        {
            Helper.ApplyPropertyValues(config, row);
        }
    }
}
