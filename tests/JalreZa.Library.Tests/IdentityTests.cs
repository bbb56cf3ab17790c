/*
 * Checks how Identity validates through IDataErrorInfo and how it logs in. Parameter names and
 * required messages follow the IdentityType, and a length error is reported with the property
 * name. A filled credentials identity logs in and sets ApplicationContext.User.
 */
using System.ComponentModel;
using JalreZa.Library.Security;
using JalreZa.Security;
using Xunit;

namespace JalreZa.Library.Tests
{
    public class IdentityTests
    {
        /// <summary>
        /// Reads the validation message for one property through the IDataErrorInfo indexer; an
        /// empty string means no error.
        /// </summary>
        private static string ErrorOf(Identity identity, string propertyName) => ((IDataErrorInfo)identity)[propertyName];

        [Fact]
        public async Task MissingLoginShowsTheRequiredMessageAndAConfiguredAccountLogsIn()
        {
            Identity identity = Identity.New(IdentityType.Credentials, 1);
            Assert.Equal("Login", identity.FirstParamName);
            Assert.Equal("Password", identity.SecondParamName);
            Assert.False(identity.CanLogin());
            Assert.Equal("Login is required.", ErrorOf(identity, nameof(Identity.FirstParam)));
            // The required error is already present right after New, yet the object stays not
            // dirty until a property is set.
            Assert.False(identity.IsDirty);

            identity.FirstParam = "alice";
            identity.SecondParam = "secret";

            Assert.True(identity.IsDirty);
            Assert.True(identity.CanLogin());
            // Logging in as "alice" is expected to succeed against the configured account and
            // leave that user authenticated.
            Assert.True(await identity.LoginAsync());
            Assert.True(ApplicationContext.User.Identity.IsAuthenticated);
            Assert.Equal("alice", ApplicationContext.User.Identity.Name);
        }

        [Fact]
        public void RequiredRuleRunsBeforeLengthAndSecondParamIsOptionalForPin()
        {
            Identity pin = Identity.New(IdentityType.PIN, 1);
            Assert.Equal("PIN", pin.FirstParamName);
            Assert.False(pin.IsSecondParamVisible);
            pin.FirstParam = "1234";
            Assert.True(pin.CanLogin());

            // Fifty-one characters is one past the 50 allowed; the message names the property
            // FirstParam, not the label "PIN".
            pin.FirstParam = new string('1', 51);
            Assert.Equal("FirstParam can not exceed 50 characters.", ErrorOf(pin, nameof(Identity.FirstParam)));
            Assert.False(pin.CanLogin());

            // An empty value gives the required message, worded with the label.
            pin.FirstParam = string.Empty;
            Assert.Equal("PIN is required.", ErrorOf(pin, nameof(Identity.FirstParam)));
        }

        [Fact]
        public void ChangingTheTypeChecksTheSecondParamAgain()
        {
            Identity identity = Identity.New(IdentityType.Credentials, 2);
            identity.FirstParam = "1234";
            Assert.Equal("Password is required.", ErrorOf(identity, nameof(Identity.SecondParam)));
            // Switching to PIN hides the second parameter, so the same missing password no longer
            // blocks login; switching back brings the error back.
            identity.IdentityType = IdentityType.PIN;
            Assert.True(identity.CanLogin());
            Assert.Equal(string.Empty, ErrorOf(identity, nameof(Identity.SecondParam)));

            identity.IdentityType = IdentityType.Credentials;
            Assert.False(identity.CanLogin());
            Assert.Equal("Password is required.", ErrorOf(identity, nameof(Identity.SecondParam)));
        }
    }
}
