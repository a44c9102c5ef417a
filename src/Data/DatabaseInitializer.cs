namespace Pulse.Data
{
    public class DatabaseInitializer
    {
        public void Initialize(IDatabase database)
        {
            var store = new AccountStore(database);

            // Both accounts use fixed IDs from DatabaseConstants, so other code can refer to them
            // without a lookup.
            var admin = store.CreateUser(
                "Pulse Administrator", id: DatabaseConstants.AccountIds.PulseAdmin
            );

            store.CreateInternalLogin(admin.Id, UserName: "PulseAdmin", clearTextPassword: "<admin-password>");

            // The groups must already exist, because they are looked up here and not created.
            store.AddAccountToGroup(admin, store.GetGroup(DatabaseConstants.GroupIds.Administrators));
            store.AddAccountToGroup(admin, store.GetGroup(DatabaseConstants.GroupIds.Employees));

            var anonymous = store.CreateUser(
                "Anonymous", id: DatabaseConstants.AccountIds.Anonymous
            );

            store.AddAccountToGroup(anonymous, store.GetGroup(DatabaseConstants.GroupIds.Anonymous));
        }
    }
}
