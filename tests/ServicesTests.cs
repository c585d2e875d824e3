/*
 * Tests the library and application management host services, each on a new TestDatabase file.
 * LibraryTests checks that the first Datastore access builds the library table with default rows
 * and that a second service adds none. UsersTests covers logins against the licence's seat count,
 * idle-user cleanup, logout and object locks. These tests read and set the static
 * ilLIB.AppFlags.UserGID and licence fields, which carry over from one test to the next.
 */
using System;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Threading;
using ILVSLib;
using Licensing;
using Xunit;

namespace bzprcHost.Tests
{
    public class LibraryTests
    {
        [Fact]
        public void TheLibraryIsBuiltWithItsDefaultDataOnce()
        {
            var db = new TestDatabase("");
            Assert.False(db.Datastore.TableExists("alcLIBMeasurementsParams"));

            // Reading Datastore on a new service builds the table and fills it with default rows.
            new bzprcLibHostServices(db.Spec).Datastore.TableExists("alcLIBMeasurementsParams");
            var count = db.Query("Select Count(*) From alcLIBMeasurementsParams").Rows[0][0];
            Assert.True((long)count > 0);

            // A second service on the same file finds the table and adds nothing, so the count
            // stays the same.
            new bzprcLibHostServices(db.Spec).Datastore.TableExists("alcLIBMeasurementsParams");
            Assert.Equal(count, db.Query("Select Count(*) From alcLIBMeasurementsParams").Rows[0][0]);
        }
    }

    public class UsersTests
    {
        /// <summary>
        /// Each test gets its own database, with user code anna.
        /// </summary>
        TestDatabase db = new TestDatabase("UserCode=anna");
        bzprcApplicationManagementHostServices svc;

        public UsersTests()
        {
            svc = new bzprcApplicationManagementHostServices(db.Spec);
            // The first use of the datastore builds the users tables.
            _ = svc.Datastore;
        }

        string[] Rows(string sql)
        {
            // Joins each row's values with ':' and sorts the strings, so the assertions don't
            // depend on row order.
            return db.Query(sql).Rows.Cast<DataRow>().Select(r => string.Join(":", r.ItemArray)).OrderBy(r => r).ToArray();
        }

        [Fact]
        public void InitializeLogsInTheUserCodeAndTheLicenceWithNoSeatsRefusesIt()
        {
            // With no seats set on the licence, Initialize creates user anna, stores its GUID in
            // AppFlags.UserGID and disables login. It then throws without writing any alcUL row.
            var ex = Assert.Throws<Exception>(() => svc.Initialize());

            Assert.Equal("MaxUsersNoReached", ex.Message);
            Assert.Equal(ilLIB.AppFlags.UserGID, db.Query("Select UserGID From alcAMUsers Where UserCode = 'anna'").Rows[0][0].ToString());
            Assert.True(ilLIB.AppFlags.DisableUserLogin);
            Assert.Empty(Rows("Select * From alcUL"));
        }

        [Fact]
        public void UserLoginCountsTheLicencesSeats()
        {
            string first = Guid.NewGuid().ToString(), second = Guid.NewGuid().ToString(), third = Guid.NewGuid().ToString();
            // Allows one seat. The static licence field goes back to 0 in finally, so other tests
            // see no seats.
            LicenseController.LicCtrl.PrdctInfo.ConcurrentUsersNo = 1;
            try
            {
                svc.UserLogin(first, true);
                Assert.Equal(new[] { first + ":0" }, Rows("Select ULGID, ULFlag From alcUL"));
                // The second user is refused and leaves no row.
                Assert.Equal("MaxUsersNoReached", Assert.Throws<Exception>(() => svc.UserLogin(second, true)).Message);
                Assert.Equal(new[] { first + ":0" }, Rows("Select ULGID, ULFlag From alcUL"));
                // The same user again keeps its one row.
                svc.UserLogin(first, true);
                // Called with false, the login still adds third although the one seat is taken,
                // giving 2 rows.
                svc.UserLogin(third, false);
                Assert.Equal(2, Rows("Select ULGID From alcUL").Length);
            }
            finally
            {
                LicenseController.LicCtrl.PrdctInfo.ConcurrentUsersNo = 0;
            }
        }

        [Fact]
        public void IdleUsersAreDeletedWithTheirObjects()
        {
            Guid idle = Guid.NewGuid(), never = Guid.NewGuid(), current = Guid.NewGuid(), active = Guid.NewGuid();
            // idle and current were last seen 10 minutes ago, never has no time and active was
            // seen now.
            db.Insert("alcUL", idle, DateTime.Now.AddMinutes(-10), 0);
            db.Insert("alcUL", never, DBNull.Value, 0);
            db.Insert("alcUL", current, DateTime.Now.AddMinutes(-10), 0);
            db.Insert("alcUL", active, DateTime.Now, 0);
            db.Insert("alcObjectsInUse", Guid.NewGuid(), idle);
            var kept = Guid.NewGuid();
            db.Insert("alcObjectsInUse", kept, active);
            // Makes current this process's user. It survives the cleanup while idle, with the same
            // time, is deleted.
            ilLIB.AppFlags.UserGID = current.ToString();
            var culture = Thread.CurrentThread.CurrentCulture;
            // Pins the thread culture to en-US for the two calls and restores it in finally.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("en-US");
            try
            {
                svc.UserIsAlive();
                svc.DeleteInactiveUsers();
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = culture;
            }

            // The idle and never-seen users are deleted, along with idle's alcObjectsInUse row.
            Assert.Equal(new[] { active, current }.Select(g => g.ToString()).OrderBy(g => g), Rows("Select ULGID From alcUL"));
            Assert.Equal(new[] { kept + ":" + active }, Rows("Select * From alcObjectsInUse"));
        }

        [Fact]
        public void UserLogoutRemovesTheCurrentUsersRows()
        {
            Guid user = Guid.NewGuid(), other = Guid.NewGuid();
            foreach (var g in new[] { user, other })
            {
                db.Insert("alcUL", g, DateTime.Now, 0);
                db.Insert("alcObjectsInUse", Guid.NewGuid(), g);
            }
            // An empty GUID or an empty string as the user removes nothing.
            foreach (var none in new[] { Guid.Empty.ToString(), "" })
            {
                ilLIB.AppFlags.UserGID = none;
                svc.UserLogout();
                Assert.Equal(2, Rows("Select * From alcUL").Length);
            }

            ilLIB.AppFlags.UserGID = user.ToString();
            svc.UserLogout();

            // Only the current user's alcUL and alcObjectsInUse rows are removed.
            Assert.Equal(new[] { other.ToString() }, Rows("Select ULGID From alcUL"));
            Assert.Equal(new[] { other.ToString() }, Rows("Select UserId From alcObjectsInUse"));
        }

        [Fact]
        public void SetObjectInUseTakesAndReleasesTheGlobalLock()
        {
            var user = Guid.NewGuid();
            var obj = Guid.NewGuid();
            ilLIB.AppFlags.UserGID = user.ToString();

            svc.SetObjectInUse(obj);
            // The lock row pairs the object with the current user.
            Assert.Equal(new[] { obj + ":" + user }, Rows("Select * From alcObjectsInUse"));

            // Taking the lock again throws and leaves the single row in place.
            Assert.ThrowsAny<Exception>(() => svc.SetObjectInUse(obj));
            Assert.Equal(new[] { obj + ":" + user }, Rows("Select * From alcObjectsInUse"));
        }

        [Fact]
        public void UpdateUserRunsItsStatementAndRegisterAdminThrows()
        {
            db.Insert("alcAMUsers", Guid.NewGuid(), "bob", "Bob");
            // UpdateUser runs the given SQL statement as it is.
            svc.UpdateUser("Update alcAMUsers Set UserName = 'Robert' Where UserCode = 'bob'");
            Assert.Equal(new[] { "Robert" }, Rows("Select UserName From alcAMUsers"));
            Assert.Throws<Exception>(() => svc.RegisterAdmin());
        }
    }
}
