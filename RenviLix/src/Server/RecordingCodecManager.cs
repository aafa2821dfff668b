using System;
using System.Collections.Generic;
using System.Linq;
using IpPbx.Configuration.Model.Info;
using SWConfigDataLib.Datamanager;

namespace RenviLix.Server
{
    /// <summary>
    /// The codecs voice messages and call recordings can be stored in: the values of the global config's
    /// VoiceMailRecCodec / RecCodec and of a user's or group's RecordingCodec.
    /// </summary>
    internal static class RecordingCodecManager
    {
        internal static List<RecordingCodecType> GetRecordingCodecList()
        {
            return Enum.GetValues(typeof(RecordingCodec)).Cast<RecordingCodec>()
                .Select(codec => new RecordingCodecType { Id = (byte)codec, Name = codec.ToString() })
                .ToList();
        }
    }
}
