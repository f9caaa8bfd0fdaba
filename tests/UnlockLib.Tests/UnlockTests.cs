using UnlockLib;
using Xunit;

namespace UnlockLib.Tests
{
    public class UnlockTests
    {
        [Fact]
        public void CredentialsFile_OpensOnlyWithThisMachinesId()
        {
            const string json = "{\"UnlockCode\":\"ABCD-1234\",\"Name\":\"Grower\"}";
            var machineId = UnlockCodeHelper.CalculatedMachineId;

            var saved = CryptoHelpers.EncryptString(json, machineId);

            Assert.DoesNotContain("ABCD", saved);
            Assert.Equal(json, CryptoHelpers.StringDecrypt(saved, machineId));
            Assert.Null(CryptoHelpers.StringDecrypt(saved, "another machine"));
            Assert.Null(CryptoHelpers.StringDecrypt(saved.Substring(0, saved.Length - 8) + "AAAAAAA=", machineId));
        }
    }
}
