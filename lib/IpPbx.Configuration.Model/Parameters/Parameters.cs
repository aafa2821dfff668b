using System;
using System.Collections.Generic;

namespace IpPbx.Configuration.Model.Parameters
{
    public class FederationLogQuery
    {
    }

    public class NewTrunkRecordingParam
    {
    }

    public class NewVoiceMessageParameters
    {
    }

    public class NewVoiceNoticeParameters
    {
    }

    public class PersistentScriptVariableQueryParameters
    {
    }

    public class PersonalContactQuery
    {
    }

    public class TrunkRecordingLogQueryParameters
    {
    }

    public class TrunkRecordingQueryParameters
    {
    }

    public class UpdateLorveniaDeviceParameters
    {
    }

    public class UserLorveniaDeviceQueryParameters
    {
    }

    public class UserViewParameters
    {
    }
}
