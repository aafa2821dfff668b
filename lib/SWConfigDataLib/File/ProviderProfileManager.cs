using System;

namespace SWConfigDataLib.File
{
    public class ProfileChangedEventArgs : EventArgs
    {
        public enum ProfileType
        {
            ProviderAccount,
            NumberProfile,
        }

        public ProfileChangedEventArgs(ProfileType changedProfileType)
        {
            ChangedProfileType = changedProfileType;
        }

        public ProfileType ChangedProfileType { get; }
    }

    /// <summary>Tells listeners that a provider or number profile changed.</summary>
    public class ProviderProfileManager
    {
        public delegate void ProfileChangedHandler(ProviderProfileManager sender, ProfileChangedEventArgs args);

        public event ProfileChangedHandler OnProfileChanged;

    }
}
