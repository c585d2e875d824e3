using System;
using System.Data;
using System.Linq;
using Xunit;

namespace bzprcHost.Tests
{
    public class ProjectsTests
    {
        [Fact]
        public void InitProjectMakesTheProjectAndItsWPsAndLoadWBSGivesTheTree()
        {
            var db = new TestDatabase("EstimateId=7");
            db.AddEstimate(7);
            var svc = new bzprcProjectsHostServices(db.Spec);

            var projGID = svc.InitProject(Guid.NewGuid(), Guid.Empty);

            Assert.Equal("(7)", db.Datastore.CreateAndLoadDatatable("p", "Select ProjCode From alcPMProjects Where ProjGID = @p0", null, projGID).Rows[0][0]);
            var wps = db.Datastore.CreateAndLoadDatatable("i", "Select bzprcType, bzprcId From alcPMWPsInterfaceToBzprc Where bzprcEstimateId = 7 Order By bzprcType, bzprcId");
            Assert.Equal(new[] { "0:71", "0:72", "1:71", "2:72", "3:73" }, wps.Rows.Cast<DataRow>().Select(r => $"{r[0]}:{r[1]}"));

            var wbs = svc.LoadWBS(Guid.NewGuid(), null).Rows.Cast<DataRow>().ToList();
            Assert.Equal(5, wbs.Count);
            Func<string, DataRow> row = descr => wbs.Single(r => (string)r["WPDescr"] == descr);
            Assert.Equal(Guid.Empty, row("Cost centre A")["ObjParentGID"]);
            Assert.Equal(Guid.Empty, row("Cost centre B")["ObjParentGID"]);
            Assert.Equal(row("Cost centre A")["WPGID"], row("Item")["ObjParentGID"]);
            Assert.Equal(row("Cost centre A")["WPGID"], row("Plant")["ObjParentGID"]);
            Assert.Equal(row("Cost centre B")["WPGID"], row("Subcontract")["ObjParentGID"]);
        }
    }
}
