/*
 * Serializable configuration records whose every property setter goes through SetValue of
 * TLoggedConfig, passing the backing field by reference, the new value and the property's name.
 * SetValue and the log it reports to live in the base class. TMembership alone overrides
 * LogChange, sending its changes to the change log as membership changes, while the other two
 * classes keep the base behaviour.
 */
using System;
using System.Runtime.Serialization;
using IpPbx.Configuration.Model.Entities;
using RenviLix.Transport;

namespace RenviLix.ChangeManagement
{
    /// <summary>
    /// A membership of a user in a group. While a change log is attached, a changed value is logged as a
    /// membership change.
    /// </summary>
    [DataContract]
    public class TMembership : TLoggedConfig
    {
        private int _UserID;
        /// <summary>
        /// Every setter routes through SetValue, never by direct assignment. nameof keeps the
        /// logged property name in step with the property if it is renamed.
        /// </summary>
        [DataMember] public int UserID { get => _UserID; set => SetValue(ref _UserID, value, nameof(UserID)); }
        private int _GroupID;
        [DataMember] public int GroupID { get => _GroupID; set => SetValue(ref _GroupID, value, nameof(GroupID)); }
        private int? _Position;
        /// <summary>
        /// Nullable, so null is a value of its own, distinct from zero.
        /// </summary>
        [DataMember] public int? Position { get => _Position; set => SetValue(ref _Position, value, nameof(Position)); }
        private bool? _CallDeliveryDisabled;
        /// <summary>
        /// Nullable, so null can be told apart from false.
        /// </summary>
        [DataMember] public bool? CallDeliveryDisabled { get => _CallDeliveryDisabled; set => SetValue(ref _CallDeliveryDisabled, value, nameof(CallDeliveryDisabled)); }

        protected override void LogChange(string propertyName, object newValue, object oldValue)
        {
            // Passes the record itself with the property name and both values, so the log can tell
            // which membership changed.
            Log.LogMembershipChanged(this, propertyName, newValue, oldValue);
        }
    }

    /// <summary>
    /// The remote connector settings; an endpoint that is not configured is null.
    /// </summary>
    [DataContract]
    public class TRemoteConnectorConfig : TLoggedConfig
    {
        private int _Id;
        /// <summary>
        /// Like every property here, a change is passed to SetValue with the property's name.
        /// </summary>
        [DataMember] public int Id { get => _Id; set => SetValue(ref _Id, value, nameof(Id)); }
        private bool _Enabled;
        [DataMember] public bool Enabled { get => _Enabled; set => SetValue(ref _Enabled, value, nameof(Enabled)); }
        private int _CertificateMode;
        /// <summary>
        /// Kept as a plain int; the record itself gives the number no meaning.
        /// </summary>
        [DataMember] public int CertificateMode { get => _CertificateMode; set => SetValue(ref _CertificateMode, value, nameof(CertificateMode)); }
        private string _RootCertificateThumbprint;
        /// <summary>
        /// The three thumbprints are plain strings, each set and passed to SetValue independently
        /// of CertificateMode.
        /// </summary>
        [DataMember] public string RootCertificateThumbprint { get => _RootCertificateThumbprint; set => SetValue(ref _RootCertificateThumbprint, value, nameof(RootCertificateThumbprint)); }
        private string _ServerCertificateThumbprint;
        [DataMember] public string ServerCertificateThumbprint { get => _ServerCertificateThumbprint; set => SetValue(ref _ServerCertificateThumbprint, value, nameof(ServerCertificateThumbprint)); }
        private string _ClientCertificateThumbprint;
        [DataMember] public string ClientCertificateThumbprint { get => _ClientCertificateThumbprint; set => SetValue(ref _ClientCertificateThumbprint, value, nameof(ClientCertificateThumbprint)); }
        private bool _SystemManagedCertificateSecurity;
        [DataMember] public bool SystemManagedCertificateSecurity { get => _SystemManagedCertificateSecurity; set => SetValue(ref _SystemManagedCertificateSecurity, value, nameof(SystemManagedCertificateSecurity)); }
        private TEndPoint _AuthenticationEndpoint;
        /// <summary>
        /// Each endpoint is a TEndPoint reference, and null stands for an endpoint that is not
        /// configured.
        /// </summary>
        [DataMember] public TEndPoint AuthenticationEndpoint { get => _AuthenticationEndpoint; set => SetValue(ref _AuthenticationEndpoint, value, nameof(AuthenticationEndpoint)); }
        private TEndPoint _AuthenticationFallbackEndpoint;
        /// <summary>
        /// The fallback endpoints are separate properties, so either one can be null while its
        /// primary is set.
        /// </summary>
        [DataMember] public TEndPoint AuthenticationFallbackEndpoint { get => _AuthenticationFallbackEndpoint; set => SetValue(ref _AuthenticationFallbackEndpoint, value, nameof(AuthenticationFallbackEndpoint)); }
        private TEndPoint _ConnectorEndpoint;
        [DataMember] public TEndPoint ConnectorEndpoint { get => _ConnectorEndpoint; set => SetValue(ref _ConnectorEndpoint, value, nameof(ConnectorEndpoint)); }
        private TEndPoint _ConnectorFallbackEndpoint;
        [DataMember] public TEndPoint ConnectorFallbackEndpoint { get => _ConnectorFallbackEndpoint; set => SetValue(ref _ConnectorFallbackEndpoint, value, nameof(ConnectorFallbackEndpoint)); }
    }

    /// <summary>
    /// A user's remote inquiry settings; the PIN is kept encrypted.
    /// </summary>
    [DataContract]
    public class TRemoteInquiry : TLoggedConfig
    {
        private int _UserID;
        /// <summary>
        /// The user the inquiry settings belong to.
        /// </summary>
        [DataMember] public int UserID { get => _UserID; set => SetValue(ref _UserID, value, nameof(UserID)); }
        private bool? _RIEnabled;
        /// <summary>
        /// Nullable, so an unset flag is distinct from false.
        /// </summary>
        [DataMember] public bool? RIEnabled { get => _RIEnabled; set => SetValue(ref _RIEnabled, value, nameof(RIEnabled)); }
        private bool? _RIUsePIN;
        [DataMember] public bool? RIUsePIN { get => _RIUsePIN; set => SetValue(ref _RIUsePIN, value, nameof(RIUsePIN)); }
        private byte[] _RIPIN;
        /// <summary>
        /// The PIN is held as encrypted bytes; the setter passes the array reference to SetValue
        /// with the name "RIPIN".
        /// </summary>
        [DataMember] public byte[] RIPIN { get => _RIPIN; set => SetValue(ref _RIPIN, value, nameof(RIPIN)); }
    }
}
