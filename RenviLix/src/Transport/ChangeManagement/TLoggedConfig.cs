using System;
using System.ComponentModel;
using System.Runtime.Serialization;
using IpPbx.Configuration.Model.Info;
using RenviLix.ChangeManagement.Logging;

namespace RenviLix.ChangeManagement
{
    /// <summary>
    /// Base of the configuration snapshots that change detection compares: a setter that changes a value
    /// raises PropertyChanging/PropertyChanged and, while a change log is attached (Log, until StopLog),
    /// writes the change into it under the log's current owner and item.
    /// </summary>
    [DataContract]
    public abstract class TLoggedConfig : INotifyPropertyChanging, INotifyPropertyChanged
    {
        public event PropertyChangingEventHandler PropertyChanging;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>The change log the setters write to; it is not part of the transferred data.</summary>
        public ChangeLog Log { get; set; }

        public void StopLog()
        {
            Log = null;
        }

        protected void SetValue<T>(ref T field, T value, string propertyName)
        {
            if (RenviLix.Transport.TEnum.SameValue(field, value))
            {
                return;
            }
            T oldValue = field;
            PropertyChanging?.Invoke(this, new PropertyChangingEventArgs(propertyName));
            field = value;
            if (Log != null)
            {
                LogChange(propertyName, value, oldValue);
            }
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// A property named like one of the change's foreign key kinds (PortBundleType, MediaEncryptionType ...)
        /// is logged with that kind, so the log writes its value as readable text.
        /// </summary>
        protected virtual void LogChange(string propertyName, object newValue, object oldValue)
        {
            Change.ForeignKeyType foreignKey;
            if (!Enum.TryParse(propertyName, out foreignKey))
            {
                foreignKey = Change.ForeignKeyType.None;
            }
            Log.Add(KindOfChange.Changed, newValue, propertyName, oldValue, foreignKey);
        }
    }
}
