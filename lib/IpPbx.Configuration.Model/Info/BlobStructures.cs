using System;
using System.Collections.Generic;

namespace IpPbx.Configuration.Model.Info
{
    public class CCallbackOnBusyItem
    {
    }

    public class CLineKeySetting
    {
    }

    public class CPhoneSettings
    {
    }

    public class CRingingSoundSetting
    {
    }

    public class CSpecialRelation
    {
    }

    public class CTab
    {
    }

    public class CUrlSetting
    {
    }

    public class HotKeyStruct
    {
    }
}
