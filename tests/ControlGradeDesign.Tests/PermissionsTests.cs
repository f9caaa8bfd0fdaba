using CommonLib.HelperCode;
using ControlGradeDesign.HelperCode;
using Xunit;

namespace ControlGradeDesign.Tests
{
    public class PermissionsTests
    {
        /// <summary>
        /// The start sets the permissions for demo mode or the licence: a demo limits import, layer
        /// deletion and the version manager to demonstration; a licence grants them. Design is
        /// not limited by either.
        /// </summary>
        [Theory]
        [InlineData(true, Permission.Demonstration)]
        [InlineData(false, Permission.Granted)]
        public void StartPermissions_DemoLimitsTheLicensedFeatures(bool dealerDemoMode, Permission limited)
        {
            var permissions = new Permissions(dealerDemoMode: true);

            permissions.SetFor(dealerDemoMode);

            Assert.Equal(limited, permissions.CanImport);
            Assert.Equal(limited, permissions.LayerDeleter);
            Assert.Equal(limited, permissions.IsVersionManagerEnabled);
            Assert.Equal(Permission.Granted, permissions.Ultimate2022v1);
        }
    }
}
