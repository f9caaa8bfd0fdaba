using System;
using System.Threading.Tasks;
using CommonLib;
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

            Assert.Equal(machineId, UnlockCodeHelper.CalculatedMachineId);
            Assert.DoesNotContain("ABCD", saved);
            Assert.Equal(json, CryptoHelpers.StringDecrypt(saved, machineId));
            Assert.Null(CryptoHelpers.StringDecrypt(saved, "another machine"));
            Assert.Null(CryptoHelpers.StringDecrypt(saved.Substring(0, saved.Length - 8) + "AAAAAAA=", machineId));
        }

        [Theory]
        [InlineData("ABCD-1234")]
        [InlineData("")]
        public async Task UnlockRequest_IsRefusedAndNothingSaved(string code)
        {
            var details = new UnlockDetailsSnapshot { UnlockCode = code };
            var saved = false;

            var error = await UnlockCodeHelper.TryUnlockAsync(details, _ => saved = true, new UnlockDetailsSnapshot(), isFromDevice: true);

            Assert.False(string.IsNullOrWhiteSpace(error));
            Assert.False(saved);
        }

        [Fact]
        public void StoredLicence_IsNeverActive()
        {
            var stored = new UnlockDetailsSnapshot { UnlockCode = "ABCD-1234", Domain = "TorvoRixPlus", LicenseExpiry = DateTime.UtcNow.AddYears(1) };

            Assert.False(stored.IsActive(SolroraSoftwareNames.TorvoRixPlus));
            Assert.False(stored.IsActive(SolroraSoftwareNames.GradeDesign_Pro_Dealer));
        }
    }
}
