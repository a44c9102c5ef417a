using System;
using System.Linq;
using Pulse.Data;
using Xunit;

namespace Pulse.Tests
{
    public class AccountTests : IDisposable
    {
        public AccountTests() { TestBackend.Start(); }
        public void Dispose() { TestBackend.Stop(); }

        [Fact]
        public void CreateAUserWithALoginChangeThePasswordAndValidateIt()
        {
            var accounts = Backend.Current.Accounts;
            var ann = TestBackend.CreateUser("Ann", "Lee", "ann", "first");
            Assert.Equal(ann.Id, accounts.ValidateInternalLogin("ANN", "first").Id);

            accounts.UpdateInternalLogin("ann", "second");
            Assert.Null(accounts.ValidateInternalLogin("ann", "first"));
            Assert.Equal(ann.Id, accounts.ValidateInternalLogin("ann", "second").Id);

            string userId;
            var validator = new InternalUserNamePasswordValidator(Backend.Current.Database);
            Assert.True(validator.IsValid("ann", "second", out userId));
            Assert.Equal(ann.Id, accounts.GetLinkedAccount("AccountProvider/Id", userId, DatabaseConstants.AuthenticationProviders.Builtin).Id);
            Assert.False(validator.IsValid("ann", "wrong", out userId));
            Assert.Null(userId);

            accounts.DisableAccount(ann.Id);
            Assert.Null(accounts.ValidateInternalLogin("ann", "second"));
        }
    }
}
