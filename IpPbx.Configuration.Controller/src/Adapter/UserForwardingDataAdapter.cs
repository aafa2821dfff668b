/*
 * Reads and updates the single forwarding and voice mail settings row stored for each user,
 * through an Entity Framework context that each public method opens and disposes on its own. Every
 * write method follows the same path. It loads the row by UserId and returns null if there is
 * none. It then overwrites one or more fields, reports each changed property to the caller's
 * onChange callback through DetectChanges, calls SaveChanges and returns the tracked row.
 * Callbacks run before the save, so a save that then fails comes after the caller has already been
 * told of the change. Any exception is passed to HandleException, and whatever that returns is
 * thrown.
 */
using System;
using System.Linq;
using IpPbx.Configuration.Controller.Common;
using IpPbx.Configuration.Controller.Model;
using IpPbx.Configuration.Model;
using IpPbx.Configuration.Model.Info;
using IpPbx.Configuration.Model.Parameter;

namespace IpPbx.Configuration.Controller.Adapter
{
    /// <summary>
    /// Holds no state of its own. The context factory, the exception handling and ConnectionString
    /// all come from the base Controller, since this class calls them without defining them.
    /// </summary>
    public class UserForwardingDataAdapter : Common.Controller
    {
        public UserForwardingDataAdapter() { }

        /// <summary>
        /// Passes the connection string to the base constructor and then also assigns the
        /// ConnectionString property with the same value, so the property holds it whatever the
        /// base constructor does with it.
        /// </summary>
        public UserForwardingDataAdapter(string connectionString) : base(connectionString)
        {
            this.ConnectionString = connectionString;
        }

        public UserForwardingConfig GetForwardingConfig(int userId)
        {
            try
            {
                using (UserProfileContext context = CreateUserProfileContext())
                {
                    // Change detection is turned off because the row is only read. The entity is
                    // handed back after the context is disposed, so later edits to it are not
                    // saved by this call.
                    context.Configuration.AutoDetectChangesEnabled = false;
                    // Returns null when the user has no row. If several rows share a UserId,
                    // FirstOrDefault without an ordering takes whichever one the database yields
                    // first.
                    return context.UserForwardingConfigs.FirstOrDefault(x => x.UserId == userId);
                }
            }
            catch (Exception e)
            {
                // Callers receive whatever HandleException returns instead of e itself, and the
                // same handling applies to every read and write in this class.
                throw HandleException(e);
            }
        }

        /// <summary>
        /// Copies twelve settings from config onto the stored row. UserId, Name and EMailAddr keep
        /// their stored values, so the e-mail address changes only through SetVoiceMailAddress.
        /// </summary>
        public UserForwardingConfig PutForwardingConfig(int userId, UserForwardingConfig config, Action<ChangeInfo> onChange)
        {
            try
            {
                using (UserProfileContext context = CreateUserProfileContext())
                {
                    var current = context.UserForwardingConfigs
                      .FirstOrDefault(x => x.UserId == userId);

                    // A missing row is not created. The method returns null without calling
                    // onChange or saving, and config is never read, so a null config fails only
                    // once a row exists.
                    if (current == null)
                    {
                        return null;
                    }

                    // The flag fields are copied as raw short values, so whatever number config
                    // holds is stored. The bool-based setters below only ever store 0 or 1.
                    current.DefaultFwd = config.DefaultFwd;
                    current.DefaultFwdNum = config.DefaultFwdNum;
                    current.FwdOnBusy = config.FwdOnBusy;
                    current.FwdOnBusyNumber = config.FwdOnBusyNumber;
                    current.FwdOnNoAnswer = config.FwdOnNoAnswer;
                    current.FwdOnNoAnswerNumber = config.FwdOnNoAnswerNumber;
                    current.FwdOnNoAnswerTimeout = config.FwdOnNoAnswerTimeout;
                    current.VoiceMailFile = config.VoiceMailFile;
                    current.EnableParallelCalls = config.EnableParallelCalls;
                    current.MaxVoiceMailRecLen = config.MaxVoiceMailRecLen;
                    current.VoiceMessageQuotaHandling = config.VoiceMessageQuotaHandling;
                    current.VoiceTranscriptionEnabled = config.VoiceTranscriptionEnabled;
                    // Must run before SaveChanges, because once saved the entry goes back to
                    // Unchanged with its original values replaced, and nothing would be reported.
                    // Change detection is not switched off here as it is in GetForwardingConfig;
                    // the report depends on EF seeing these property edits when the tracker's
                    // entries are listed.
                    DetectChanges(onChange, context, current);

                    // Writes the row in a single save after all fields are set, so a partial set
                    // of edits is never stored by this call.
                    context.SaveChanges();

                    // Returns the same instance that was saved, carrying the new values; its
                    // context is disposed right after.
                    return current;
                }
            }
            catch (Exception e)
            {
                throw HandleException(e);
            }
        }

        public UserForwardingConfig SetVoiceMailFile(int userId, string voiceMailFile, Action<ChangeInfo> onChange)
        {
            try
            {
                using (UserProfileContext context = CreateUserProfileContext())
                {
                    var current = context.UserForwardingConfigs
                      .FirstOrDefault(x => x.UserId == userId);

                    if (current == null)
                    {
                        return null;
                    }

                    // Stores the value as given, including null. Replacing a non-null file with
                    // null is reported with NewValue null.
                    current.VoiceMailFile = voiceMailFile;
                    DetectChanges(onChange, context, current);

                    context.SaveChanges();

                    return current;
                }
            }
            catch (Exception e)
            {
                throw HandleException(e);
            }
        }

        public UserForwardingConfig SetVoiceMailRecLen(int userId, int voiceMailRecLen, Action<ChangeInfo> onChange)
        {
            try
            {
                using (UserProfileContext context = CreateUserProfileContext())
                {
                    var current = context.UserForwardingConfigs
                      .FirstOrDefault(x => x.UserId == userId);

                    if (current == null)
                    {
                        return null;
                    }

                    // No range check is made, so 0 or a negative length is stored exactly as
                    // passed.
                    current.MaxVoiceMailRecLen = voiceMailRecLen;
                    DetectChanges(onChange, context, current);

                    context.SaveChanges();

                    return current;
                }
            }
            catch (Exception e)
            {
                throw HandleException(e);
            }
        }

        public UserForwardingConfig SetVoiceMailAddress(int userId, string voiceMailAddress, Action<ChangeInfo> onChange)
        {
            try
            {
                using (UserProfileContext context = CreateUserProfileContext())
                {
                    var current = context.UserForwardingConfigs
                      .FirstOrDefault(x => x.UserId == userId);

                    if (current == null)
                    {
                        return null;
                    }

                    // Writes voiceMailAddress into EMailAddr, the one field that both
                    // PutForwardingConfig and SetForwardingConfig leave alone.
                    current.EMailAddr = voiceMailAddress;
                    DetectChanges(onChange, context, current);

                    context.SaveChanges();

                    return current;
                }
            }
            catch (Exception e)
            {
                throw HandleException(e);
            }
        }

        public UserForwardingConfig SetFwdOnNoAnswerTimeout(int userId, int fwdOnNoAnswerTimeout, Action<ChangeInfo> onChange)
        {
            try
            {
                using (UserProfileContext context = CreateUserProfileContext())
                {
                    var current = context.UserForwardingConfigs
                      .FirstOrDefault(x => x.UserId == userId);
                    
                    if (current == null)
                    {
                        return null;
                    }

                    // The timeout is stored without validation. PutForwardingConfig and
                    // SetForwardingConfig also overwrite this field, so whichever call saves last
                    // wins.
                    current.FwdOnNoAnswerTimeout = fwdOnNoAnswerTimeout;
                    DetectChanges(onChange, context, current);

                    context.SaveChanges();

                    return current;
                }
            }
            catch (Exception e)
            {
                throw HandleException(e);
            }
        }

        public UserForwardingConfig SetForwardOnNoAnswerNumber(int userId, string forwardOnNoAnswerNumber, Action<ChangeInfo> onChange)
        {
            try
            {
                using (UserProfileContext context = CreateUserProfileContext())
                {
                    var current = context.UserForwardingConfigs
                      .FirstOrDefault(x => x.UserId == userId);

                    if (current == null)
                    {
                        return null;
                    }

                    // Changes only the number; FwdOnNoAnswer is left as stored, so a number can be
                    // set while no-answer forwarding stays off.
                    current.FwdOnNoAnswerNumber = forwardOnNoAnswerNumber;
                    DetectChanges(onChange, context, current);

                    context.SaveChanges();

                    return current;
                }
            }
            catch (Exception e)
            {
                throw HandleException(e);
            }
        }

        public UserForwardingConfig SetForwardOnBusyNumber(int userId, string forwardOnNoAnswerNumber, Action<ChangeInfo> onChange)
        {
            try
            {
                using (UserProfileContext context = CreateUserProfileContext())
                {
                    var current = context.UserForwardingConfigs
                      .FirstOrDefault(x => x.UserId == userId);

                    if (current == null)
                    {
                        return null;
                    }

                    // The value goes into FwdOnBusyNumber only; the busy flag is set separately
                    // through SetForwardOnBusyEnabled.
                    current.FwdOnBusyNumber = forwardOnNoAnswerNumber;
                    DetectChanges(onChange, context, current);

                    context.SaveChanges();

                    return current;
                }
            }
            catch (Exception e)
            {
                throw HandleException(e);
            }
        }

        public UserForwardingConfig SetDefaultForwardingNumber(int userId, string number, Action<ChangeInfo> onChange)
        {
            try
            {
                using (UserProfileContext context = CreateUserProfileContext())
                {
                    var current = context.UserForwardingConfigs
                      .FirstOrDefault(x => x.UserId == userId);

                    if (current == null)
                    {
                        return null;
                    }

                    // Sets DefaultFwdNum without touching DefaultFwd, so default forwarding does
                    // not switch on by storing a number.
                    current.DefaultFwdNum = number;
                    DetectChanges(onChange, context, current);

                    context.SaveChanges();

                    return current;
                }
            }
            catch (Exception e)
            {
                throw HandleException(e);
            }
        }

        public UserForwardingConfig SetForwardOnNoAnswerEnabled(int userId, bool forwardOnNoAnswerEnabled, Action<ChangeInfo> onChange)
        {
            try
            {
                using (UserProfileContext context = CreateUserProfileContext())
                {
                    var current = context.UserForwardingConfigs
                      .FirstOrDefault(x => x.UserId == userId);

                    if (current == null)
                    {
                        return null;
                    }

                    // The bool becomes a short flag: true stores 1 and false stores 0. Passing
                    // true when the stored flag is already 1 leaves the value equal, so no change
                    // is reported for it.
                    current.FwdOnNoAnswer = (short)(forwardOnNoAnswerEnabled ? 1 : 0);
                    DetectChanges(onChange, context, current);

                    context.SaveChanges();

                    return current;
                }
            }
            catch (Exception e)
            {
                throw HandleException(e);
            }
        }

        public UserForwardingConfig SetForwardOnBusyEnabled(int userId, bool enabled, Action<ChangeInfo> onChange)
        {
            try
            {
                using (UserProfileContext context = CreateUserProfileContext())
                {
                    var current = context.UserForwardingConfigs
                      .FirstOrDefault(x => x.UserId == userId);

                    if (current == null)
                    {
                        return null;
                    }

                    // Same mapping as the other enable setters: true gives 1 and false gives 0.
                    // The busy number is not checked or changed here.
                    current.FwdOnBusy = (short)(enabled ? 1 : 0);
                    DetectChanges(onChange, context, current);

                    context.SaveChanges();

                    return current;
                }
            }
            catch (Exception e)
            {
                throw HandleException(e);
            }
        }

        public UserForwardingConfig SetDefaultForwardingEnabled(int userId, bool enabled, Action<ChangeInfo> onChange)
        {
            try
            {
                using (UserProfileContext context = CreateUserProfileContext())
                {
                    var current = context.UserForwardingConfigs
                      .FirstOrDefault(x => x.UserId == userId);

                    if (current == null)
                    {
                        return null;
                    }

                    // Turning default forwarding on stores 1 even when DefaultFwdNum is empty or
                    // null, since the number is not checked.
                    current.DefaultFwd = (short)(enabled ? 1 : 0);
                    DetectChanges(onChange, context, current);

                    context.SaveChanges();

                    return current;
                }
            }
            catch (Exception e)
            {
                throw HandleException(e);
            }
        }

        /// <summary>
        /// Updates the seven call forwarding fields from parameters. Voice mail, parallel calls and
        /// transcription settings are left as stored. For example, DefaultForwardingEnabled true
        /// with DefaultForwardingNumber 100 sets DefaultFwd to 1 and DefaultFwdNum to 100 in one
        /// save.
        /// </summary>
        public UserForwardingConfig SetForwardingConfig(int userId, ForwardingConfigParameters parameters, Action<ChangeInfo> onChange)
        {
            try
            {
                using (UserProfileContext context = CreateUserProfileContext())
                {
                    var current = context.UserForwardingConfigs
                      .FirstOrDefault(x => x.UserId == userId);

                    // parameters is read only after the row is found. A null parameters therefore
                    // fails inside the try and goes through HandleException, while a missing row
                    // still returns null.
                    if (current == null)
                    {
                        return null;
                    }

                    current.DefaultFwd = (short)(parameters.DefaultForwardingEnabled ? 1 : 0);
                    current.DefaultFwdNum = parameters.DefaultForwardingNumber;
                    current.FwdOnBusy = (short)(parameters.ForwardOnBusyEnabled ? 1 : 0);
                    current.FwdOnBusyNumber = parameters.ForwardOnBusyNumber;
                    current.FwdOnNoAnswer = (short)(parameters.ForwardOnNoAnswerEnabled ? 1 : 0);
                    current.FwdOnNoAnswerNumber = parameters.ForwardOnNoAnswerNumber;
                    current.FwdOnNoAnswerTimeout = parameters.ForwardOnNoAnswerTimeout;
                    // All seven assignments are reported in one pass, with one callback per field
                    // whose value changed, before the single SaveChanges.
                    DetectChanges(onChange, context, current);

                    context.SaveChanges();

                    return current;
                }
            }
            catch (Exception e)
            {
                throw HandleException(e);
            }
        }

        /// <summary>
        /// Reports the saved change to onChange, one call per modified property of every tracked
        /// UserForwardingConfig entry in the Modified state. Each call carries the current value as
        /// new and the original value as old, both as strings, and a null value stays null. ItemId
        /// and ItemName always come from fwdConfig, not from the entry being listed. That matches
        /// here only because each context tracks a single row.
        /// </summary>
        private static void DetectChanges(Action<ChangeInfo> onChange, UserProfileContext context, UserForwardingConfig fwdConfig)
        {
            // An entry counts as Modified only after EF has compared the row with the snapshot
            // taken when it was loaded. Entries of other types in the same context are not listed
            // here.
            foreach (var changedEntity in context.ChangeTracker.Entries<UserForwardingConfig>().Where(x => x.State == System.Data.Entity.EntityState.Modified))
            {
                // Lists only the properties that differ. For example, after changing only
                // MaxVoiceMailRecLen from 60 to 120, there is a single call for that property.
                foreach (string property in changedEntity.CurrentValues.PropertyNames)
                {
                    if (!changedEntity.Property(property).IsModified)
                    {
                        continue;
                    }
                    // An exception thrown by onChange stops the loop, skips SaveChanges in the
                    // calling method and reaches HandleException, so nothing is stored.
                    onChange(new ChangeInfo
                    {
                        ItemId = fwdConfig.UserId,
                        Type = KindOfChange.UserForwardingUpdated,
                        ItemName = fwdConfig.Name,
                        ItemAttributeName = property,
                        ParentName = string.Empty,
                        NewValue = changedEntity.CurrentValues[property]?.ToString(),
                        OldValue = changedEntity.OriginalValues[property]?.ToString()
                    });
                }
            }
        }
    }
}
