/*
 * Seeds a new database with two accounts. The administrator gets an internal login and is put in
 * the Administrators and Employees groups, and the anonymous account is put in the Anonymous
 * group. Accounts are created first because the login and group calls need them.
 */
namespace Pulse.Data
{
    public class DatabaseInitializer
    {
        public void Initialize(IDatabase database)
        {
            var store = new AccountStore(database, DatabaseFactory.CreateScheduling(), null, null, null, null);

            var admin = store.CreateUser(
                "Pulse Administrator", accountId: DatabaseConstants.AccountIds.PulseAdmin
            );

            store.CreateInternalLogin(admin.Id, loginUserName: "PulseAdmin", loginPassword: "<admin-password>");

            store.AddAccountToGroup(admin, store.GetGroup(DatabaseConstants.GroupIds.Administrators));
            store.AddAccountToGroup(admin, store.GetGroup(DatabaseConstants.GroupIds.Employees));

            var anonymous = store.CreateUser(
                "Anonymous", accountId: DatabaseConstants.AccountIds.Anonymous
            );

            store.AddAccountToGroup(anonymous, store.GetGroup(DatabaseConstants.GroupIds.Anonymous));
        }
    }
}
