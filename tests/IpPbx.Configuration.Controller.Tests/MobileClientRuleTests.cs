/*
 * Checks the two-way mapping between a stored forwarding, kept as a flag and a number, and the
 * client's Forwarding object. ToForwarding reads the flag, number and timeout; ApplyForwarding
 * writes a Forwarding back into the flag and number passed by ref.
 */
using IpPbx.Web.Controller;
using IpPbx.Web.Model;
using Xunit;

namespace IpPbx.Configuration.Controller.Tests
{
    public class MobileClientRuleTests
    {
        [Fact]
        public void StoredForwardingReadsAsDisabledVoicemailOrNumber()
        {
            // A null or 0 flag reads as disabled whatever the number. Flag 1 reads as voicemail
            // when the number is voicemail in any letter case, and otherwise as enabled with
            // number and timeout.
            Assert.Equal(ForwardingState.Disabled, MobileClientDataAdapter.ToForwarding(null, "200", 0).State);
            Assert.Equal(ForwardingState.Disabled, MobileClientDataAdapter.ToForwarding(0, "voicemail", 0).State);
            Assert.Equal(ForwardingState.Voicemail, MobileClientDataAdapter.ToForwarding(1, "VoiceMail", 0).State);
            var enabled = MobileClientDataAdapter.ToForwarding(1, "200", 15);
            Assert.Equal(ForwardingState.Enabled, enabled.State);
            Assert.Equal("200", enabled.Number);
            Assert.Equal(15, enabled.Timeout);
        }

        [Fact]
        public void ClientForwardingWritesFlagAndNumberAndKeepsWhatItLeavesOut()
        {
            short? flag = 1;
            string number = "200";
            // A null forwarding leaves both flag and number as they were.
            MobileClientDataAdapter.ApplyForwarding(null, ref flag, ref number);
            Assert.Equal((short?)1, flag);
            Assert.Equal("200", number);

            // Disabling sets the flag to 0 but keeps the number.
            MobileClientDataAdapter.ApplyForwarding(new Forwarding { State = ForwardingState.Disabled }, ref flag, ref number);
            Assert.Equal((short?)0, flag);
            Assert.Equal("200", number);

            // Voicemail ignores the number given and stores voicemail in lower case.
            MobileClientDataAdapter.ApplyForwarding(new Forwarding { State = ForwardingState.Voicemail, Number = "300" }, ref flag, ref number);
            Assert.Equal((short?)1, flag);
            Assert.Equal("voicemail", number);

            // Enabling stores the given number in place of voicemail.
            MobileClientDataAdapter.ApplyForwarding(new Forwarding { State = ForwardingState.Enabled, Number = "300" }, ref flag, ref number);
            Assert.Equal("300", number);
        }
    }
}
