/*
 * Maps one firmware entry to a LINQ to SQL table row and to a data contract. Each setter raises
 * PropertyChanging and then PropertyChanged, and only when the new value differs from the stored
 * one. Change detection relies on this by counting the PropertyChanged events. The string
 * properties are compared by value, so assigning an equal string raises no events.
 */
using System;
using System.ComponentModel;
using System.Data.Linq.Mapping;
using System.Runtime.Serialization;

namespace RenviLix.ChangeManagement
{
	[Table(Name="dbo.Firmware")]
	[DataContract]
	public class TFirmware : INotifyPropertyChanging, INotifyPropertyChanged
	{
		private int _EntryID;
		private string _PhoneID;
		private string _FirmwareFile;
		private string _FirmwareVersion;
		private bool _Enabled;

        public TFirmware()
		{
			Initialize();
		}

		/// <summary>
		/// The database generates the identity value, and LINQ to SQL copies it back into _EntryID
		/// after an insert.
		/// </summary>
		[Column(Storage="_EntryID", AutoSync=AutoSync.OnInsert, DbType="Int NOT NULL IDENTITY", IsPrimaryKey=true, IsDbGenerated=true)]
        [DataMember(Order=1)]
		public int EntryID
		{
			get
			{
				return this._EntryID;
			}
			set
			{
				// Skipping equal values means that assigning the same value never looks like a
				// change to anyone listening.
				if ((this._EntryID != value))
				{
					this.SendPropertyChanging();
					this._EntryID = value;
					this.SendPropertyChanged("EntryID");
				}
			}
		}

		/// <summary>
		/// The DbType values cap the string lengths at 60, 256 and 16 characters. These limits are
		/// only enforced by the database, not by the setters.
		/// </summary>
		[Column(Storage="_PhoneID", DbType="NVarChar(60) NOT NULL", CanBeNull=false)]
        [DataMember(Order=2)]
		public string PhoneID
		{
			get
			{
				return this._PhoneID;
			}
			set
			{
				if ((this._PhoneID != value))
				{
                    SendPropertyChanging();
					this._PhoneID = value;
					this.SendPropertyChanged("PhoneID");
				}
			}
		}

		[Column(Storage="_FirmwareFile", DbType="NVarChar(256) NOT NULL", CanBeNull=false)]
        [DataMember(Order=3)]
		public string FirmwareFile
		{
			get
			{
				return this._FirmwareFile;
			}
			set
			{
				if ((this._FirmwareFile != value))
				{
					this.SendPropertyChanging();
					this._FirmwareFile = value;
					this.SendPropertyChanged("FirmwareFile");
				}
			}
		}

		[Column(Storage="_FirmwareVersion", DbType="NVarChar(16) NOT NULL", CanBeNull=false)]
        [DataMember(Order=4)]
		public string FirmwareVersion
		{
			get
			{
				return this._FirmwareVersion;
			}
			set
			{
				if ((this._FirmwareVersion != value))
				{
					this.SendPropertyChanging();
					this._FirmwareVersion = value;
					this.SendPropertyChanged("FirmwareVersion");
				}
			}
		}

		[Column(Storage="_Enabled", DbType="Bit NOT NULL")]
        [DataMember(Order=5)]
		public bool Enabled
		{
			get
			{
				return this._Enabled;
			}
			set
			{
				if ((this._Enabled != value))
				{
					this.SendPropertyChanging();
					this._Enabled = value;
					this.SendPropertyChanged("Enabled");
				}
			}
		}

		public event PropertyChangingEventHandler PropertyChanging;

		public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// One shared instance with an empty property name is used for every PropertyChanging
        /// event. Handlers of that event therefore cannot tell which property is about to change.
        /// </summary>
        private static PropertyChangingEventArgs emptyChangingEventArgs =  new PropertyChangingEventArgs(String.Empty);

		protected virtual void SendPropertyChanging()
		{
			if ((this.PropertyChanging != null))
			{
				this.PropertyChanging(this, emptyChangingEventArgs);
			}
		}
		
		/// <summary>
		/// Unlike PropertyChanging, each call creates new arguments that carry the property name.
		/// </summary>
		protected virtual void SendPropertyChanged(String propertyName)
		{
			if ((this.PropertyChanged != null))
			{
				this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
			}
		}

        private void Initialize()
		{
		}

        /// <summary>
        /// DataContractSerializer does not run constructors, so this hook calls Initialize before
        /// the members are filled in, just as the constructor does.
        /// </summary>
        [OnDeserializing, EditorBrowsable(EditorBrowsableState.Never)]
        public void OnDeserializing(StreamingContext context)
        {
              Initialize();
        }
	}
}
