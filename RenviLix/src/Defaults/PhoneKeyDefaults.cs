/*
 * Builds the default phone keys for a phone: nine speed-dial keys, or an empty list when no phone
 * id is given.
 */
using System.Collections.Generic;
using IpPbx.Configuration.Model.Entities;

namespace RenviLix.Defaults
{
    class PhoneKeyDefaults
    {
        internal static ICollection<UserLorveniaPhoneKey> GetDefaultKeys(string phoneId)
        {
            var lorveniaPhoneKeys = new List<UserLorveniaPhoneKey>();

            if (string.IsNullOrEmpty(phoneId))
            {
                return lorveniaPhoneKeys;
            }

            // Key i gets KeyIndex i + 1 on module 0 and SpeedDialIndex i, so keys 1 to 9 map to
            // speed-dial slots 0 to 8.
            for (int i = 0; i < 9; i++)
            {
                lorveniaPhoneKeys.Add(new UserLorveniaPhoneKey()
                {
                    Function = PhoneKeyFunction.SpeedDialing,
                    KeyIndex = i + 1,
                    KeyModule = 0,
                    Label = "Speeddial",
                    SpeedDialIndex = i
                });
            }

            return lorveniaPhoneKeys;
        }
    }
}
