using System;
using System.Data;
using System.Linq;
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

            new bzprcLibHostServices(db.Spec).Datastore.TableExists("alcLIBMeasurementsParams");
            var count = db.Query("Select Count(*) From alcLIBMeasurementsParams").Rows[0][0];
            Assert.True((long)count > 0);

            new bzprcLibHostServices(db.Spec).Datastore.TableExists("alcLIBMeasurementsParams");
            Assert.Equal(count, db.Query("Select Count(*) From alcLIBMeasurementsParams").Rows[0][0]);
        }
    }
}
