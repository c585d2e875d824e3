/*
 * Tests the projects host service against its own embedded database, built by TestDatabase and
 * filled through AddEstimate and AddMeasurement. Most tests open estimate 7 with OpenEstimate,
 * which writes flags into the shared Spec and calls InitProject. They then read
 * alcPMWPsInterfaceToBzprc through WP and Interface to see which estimate rows became work
 * packages. Interface gives each row as type:id. In these tests type 0 holds cost centres, 1, 2
 * and 3 hold the I, P and S products by their product_link id, and 10 holds the structures of
 * global structures mode.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using HostServices;
using Xunit;

namespace bzprcHost.Tests
{
    public class ProjectsTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own database file. The
        /// flags start as EstimateId=7, and OpenEstimate overwrites them.
        /// </summary>
        TestDatabase db = new TestDatabase("EstimateId=7");

        /// <summary>
        /// Gets the WPGID of the interface row of estimate 7 with this type and id. Rows[0] throws
        /// when no such row exists, so asking for a removed row fails the test.
        /// </summary>
        Guid WP(int type, int id)
        {
            return (Guid)db.Query("Select WPGID From alcPMWPsInterfaceToBzprc Where bzprcEstimateId = 7 and bzprcType = @p0 and bzprcId = @p1", type, id).Rows[0][0];
        }

        /// <summary>
        /// Lists every interface row of estimate 7 as type:id, ordered by type and then id, so the
        /// expected arrays must keep that order. After AddEstimate(7) it gives 0:71, 0:72, 1:71,
        /// 2:72, 3:73.
        /// </summary>
        string[] Interface()
        {
            return db.Query("Select bzprcType, bzprcId From alcPMWPsInterfaceToBzprc Where bzprcEstimateId = 7 Order By bzprcType, bzprcId")
                .Rows.Cast<DataRow>().Select(r => $"{r[0]}:{r[1]}").ToArray();
        }

        /// <summary>
        /// Stores the flags in the Spec it shares with db, so any service built later from db.Spec
        /// sees them too. It then opens the estimate with a new GUID and an empty one.
        /// </summary>
        bzprcProjectsHostServices OpenEstimate(string flags = "EstimateId=7")
        {
            db.Spec.ServiceSpecificFlags = flags;
            var svc = new bzprcProjectsHostServices(db.Spec);
            svc.InitProject(Guid.NewGuid(), Guid.Empty);
            return svc;
        }

        [Fact]
        public void InitProjectMakesTheProjectAndItsWPsAndLoadWBSGivesTheTree()
        {
            db.AddEstimate(7);
            var svc = new bzprcProjectsHostServices(db.Spec);

            var projGID = svc.InitProject(Guid.NewGuid(), Guid.Empty);

            Assert.Equal("(7)", db.Query("Select ProjCode From alcPMProjects Where ProjGID = @p0", projGID).Rows[0][0]);
            // Heading 74 and structure product 75 get no row. The two cost centres and the I, P
            // and S products each get one.
            Assert.Equal(new[] { "0:71", "0:72", "1:71", "2:72", "3:73" }, Interface());
            var wbs = svc.LoadWBS(Guid.NewGuid(), null).Rows.Cast<DataRow>().ToList();
            Assert.Equal(5, wbs.Count);
            Func<string, DataRow> row = descr => wbs.Single(r => (string)r["WPDescr"] == descr);
            // Cost centres are the roots of the tree. Item and Plant hang under cost centre A
            // because their product_link rows point to centre 71, and Subcontract hangs under B
            // through centre 72.
            Assert.Equal(Guid.Empty, row("Cost centre A")["ObjParentGID"]);
            Assert.Equal(Guid.Empty, row("Cost centre B")["ObjParentGID"]);
            Assert.Equal(row("Cost centre A")["WPGID"], row("Item")["ObjParentGID"]);
            Assert.Equal(row("Cost centre A")["WPGID"], row("Plant")["ObjParentGID"]);
            Assert.Equal(row("Cost centre B")["WPGID"], row("Subcontract")["ObjParentGID"]);

            // A WBSLoadParams gives that one WP.
            var one = svc.LoadWBS(Guid.NewGuid(), new WBSLoadParams { WPId = WP(2, 72) });
            Assert.Equal("Plant", one.Rows.Cast<DataRow>().Single()["WPDescr"]);
        }

        [Fact]
        public void ReopeningAnEstimateFollowsItsChanges()
        {
            db.AddEstimate(7);
            // The first opening makes the project and its WPs. The measurements then link to the
            // Item WP (1:71) and the Plant WP (2:72).
            var projGID = new Guid(OpenEstimate().ProjGID);
            var kept = WP(1, 71);
            var removed = WP(2, 72);
            db.AddMeasurement(projGID, kept, 1);
            db.AddMeasurement(projGID, removed, 2);
            // Between the two openings the estimate loses link 72, gains cost centre 73 and gains
            // link 76, which puts product 71 under that new centre.
            db.Datastore.ExecScript("Delete From product_link Where PLK_ID = 72");
            db.Insert("costcentres", 73, 7, "Cost centre C");
            db.Insert("product_link", 76, 71, 7, 73, 1);

            // Reopening finds the same project rather than making a second one.
            Assert.Equal(projGID, new Guid(OpenEstimate().ProjGID));

            // 2:72 has left with its link, while 0:73 and 1:76 have come in. 3:73 stays because it
            // is the Subcontract link, not the new centre.
            Assert.Equal(new[] { "0:71", "0:72", "0:73", "1:71", "1:76", "3:73" }, Interface());
            Assert.Equal(kept, WP(1, 71));
            // The kept WP still has its GUID, and only the measurement link to the removed WP was
            // deleted.
            Assert.Equal(new object[] { kept }, db.Query("Select WPGID From alcPMMeasurementWPs").Rows.Cast<DataRow>().Select(r => r[0]));
            Assert.Equal(1L, db.Query("Select Count(*) From alcPMProjects").Rows[0][0]);
        }

        [Fact]
        public void GlobalStructuresModeKeepsTheTopLevelStructuresOfTheFilter()
        {
            db.AddEstimate(7);
            OpenEstimate();
            var wbsRows = Interface();
            // Of these product_view rows, only 701 and 702 are top-level rows of estimate 7 with
            // filter 2. 703 sits under 702, 704 has filter 0 and 705 belongs to estimate 8.
            db.Insert("product_view", 701, "Foundations", "item", 1, "S", 0, 7, 2);
            db.Insert("product_view", 702, "Frame", "item", 2, "S", 0, 7, 2);
            db.Insert("product_view", 703, "Columns", "item", 1, "S", 1, 702, 2);
            db.Insert("product_view", 704, "Other filter", "item", 3, "S", 0, 7, 0);
            db.Insert("product_view", 705, "Other estimate", "item", 1, "S", 0, 8, 2);

            // WBSMode=1 turns on global structures, Estimate_Filter picks the filter and
            // EstimateCode gives the root its description.
            var svc = OpenEstimate("EstimateId=7;WBSMode=1;Estimate_Filter=2;EstimateCode=EST 7");

            // The earlier cost centre and product rows stay in the interface, and the two
            // structures join as type 10.
            Assert.Equal(wbsRows.Concat(new[] { "10:701", "10:702" }), Interface());
            var wbs = svc.LoadWBS(Guid.NewGuid(), null).Rows.Cast<DataRow>().ToList();
            var root = wbs.Single(r => (Guid)r["ObjParentGID"] == Guid.Empty);
            Assert.Equal("EST 7", root["WPDescr"]);
            Assert.Equal(svc.WBSRootGID, root["WPGID"]);
            Assert.Equal(new[] { "Foundations", "Frame" }, wbs.Where(r => r["ObjParentGID"].Equals(root["WPGID"])).Select(r => r["WPDescr"]).OrderBy(d => d));
            // In this mode the tree holds only the root and the two structures, 3 rows, with none
            // for cost centres or products.
            Assert.Equal(3, wbs.Count);
        }

        [Fact]
        public void LoadWBSMeasurementsTreeGivesTheWPsWithTheirQuantitiesAndMeasurements()
        {
            db.AddEstimate(7);
            var svc = OpenEstimate();
            var projGID = new Guid(svc.ProjGID);
            // m1 and m2 give the Item WP 2 and 3. The third measurement has a non-empty owner GUID
            // and stays out of the tree.
            var m1 = db.AddMeasurement(projGID, WP(1, 71), 2);
            var m2 = db.AddMeasurement(projGID, WP(1, 71), 3);
            db.AddMeasurement(projGID, WP(3, 73), 4, 0, Guid.NewGuid());

            var dt = svc.LoadWBSMeasurementsTree(Guid.NewGuid(), null);

            // 7 rows: the 5 WPs plus the measurements m1 and m2.
            Assert.Equal(7, dt.Rows.Count);
            var item = dt.Rows.Cast<DataRow>().Single(r => r["WPGID"].Equals(WP(1, 71)));
            // A WP's quantity is the sum of its measurement values: 2 + 3 = 5.0.
            Assert.Equal(5.0, item["Qnt"]);
            var msrmnts = dt.Rows.Cast<DataRow>().Where(r => (string)r["ObjType"] == "00MM").ToList();
            Assert.Equal(new object[] { m1, m2 }.OrderBy(g => g), msrmnts.Select(r => r["MSRMNTGID"]).OrderBy(g => g));
            Assert.All(msrmnts, r => Assert.Equal(WP(1, 71), r["ObjParentGID"]));
            // Only these three columns stay writable; every other column is read-only.
            Assert.Equal(new[] { "MEASUREMENTVISIBLE", "QNT", "WPDESCR" }, dt.Columns.Cast<DataColumn>().Where(c => !c.ReadOnly).Select(c => c.ColumnName).OrderBy(n => n));

            // Passing a measurement GUID instead of null gives just that measurement's row, with
            // its own value of 3.
            var one = svc.LoadWBSMeasurementsTree(Guid.NewGuid(), m2);
            Assert.Equal(3.0, one.Rows.Cast<DataRow>().Single()["Qnt"]);
        }

        [Fact]
        public void MeasurementLinksAreSavedAsValue_AndLoadedAsValue()
        {
            db.AddEstimate(7);
            var svc = OpenEstimate();
            var projGID = new Guid(svc.ProjGID);
            // The default type 0 makes a 2D measurement and type 1 a rebar measurement, as
            // LoadMsrmnts2d and LoadMsrmntsRebars confirm at the end.
            var m2d = db.AddMeasurement(projGID, WP(0, 71), 1);
            var rebar = db.AddMeasurement(projGID, WP(0, 71), 1, 1);
            var op = Guid.NewGuid();

            var links = svc.LoadMeasurementWPs(op, m2d);
            // New rows follow the column order project, measurement, WP, value.
            links.Rows.Add(projGID, m2d, WP(2, 72), 2.5);
            svc.SaveMeasurementWPs(op, links, null, null);
            Assert.True(links.Columns.Contains("Value"));
            // The table column called Value is written to the database column Value_ and read back
            // from it.
            Assert.Equal(2.5, db.Query("Select Value_ From alcPMMeasurementWPs Where WPGID = @p0", WP(2, 72)).Rows[0][0]);
            Assert.Equal(2.5, svc.LoadWPMeasurements(op, WP(2, 72)).Rows[0]["Value"]);

            var instances = svc.LoadMeasurementInstancesWPs(op, m2d);
            // Instance rows carry an extra GUID between the measurement and the WP.
            instances.Rows.Add(projGID, m2d, Guid.NewGuid(), WP(2, 72), 4.5);
            svc.SaveMeasurementInstancesWPs(op, instances, null, null);
            Assert.True(instances.Columns.Contains("Value"));
            Assert.Equal(4.5, svc.LoadMeasurementInstancesWPs(op, m2d).Rows[0]["Value"]);

            Assert.Equal(m2d, svc.LoadMsrmnts2d(op, null).Rows.Cast<DataRow>().Single()["MSRMNTGID"]);
            Assert.Equal(rebar, svc.LoadMsrmntsRebars(op, null).Rows.Cast<DataRow>().Single()["MSRMNTGID"]);
        }

        [Fact]
        public void TreeServicesFollowTheirRules()
        {
            var svc = new bzprcProjectsHostServices(db.Spec);
            // Before InitProject there is no WBS root.
            Assert.Equal(Guid.Empty, svc.WBSRootGID);
            db.AddEstimate(7);
            // With no Estimate_Filter flag, this filter 0 row becomes the tree's one structure.
            db.Insert("product_view", 701, "Foundations", "item", 1, "S", 0, 7, 0);
            svc = OpenEstimate("EstimateId=7;WBSMode=1");
            // In this mode the group parent of null is the project GUID.
            Assert.Equal(svc.ProjGID, svc.GetGroupParent(null));

            var wbs = svc.LoadWBS(Guid.NewGuid(), null);
            // Saving the unchanged tree succeeds.
            svc.SaveWBS(Guid.NewGuid(), wbs, null, null);
            var structure = wbs.Rows.Cast<DataRow>().Single(r => (int)r["WIType"] == 10);
            // A structure row can't move left. The project GUID can, and a GUID missing from the
            // table can't.
            Assert.False(svc.AllowMoveLeft(wbs, structure["WPGID"]));
            Assert.True(svc.AllowMoveLeft(wbs, svc.ProjGID));
            Assert.False(svc.AllowMoveLeft(wbs, Guid.NewGuid()));
            // Copying the first row makes its WPGID appear twice. AllowMoveLeft then refuses it
            // and SaveWBS throws.
            wbs.Rows.Add(wbs.Rows[0].ItemArray);
            Assert.False(svc.AllowMoveLeft(wbs, wbs.Rows[0]["WPGID"]));
            Assert.Throws<Exception>(() => svc.SaveWBS(Guid.NewGuid(), wbs, null, null));
        }

        [Fact]
        public void DrawingExistsInProjectLooksForAnotherTopLevelDrawingOfTheTitle()
        {
            var svc = OpenEstimate();
            var projGID = new Guid(svc.ProjGID);
            var d1 = Guid.NewGuid();
            // Columns are drawing, project, parent and title. Only d1 and Owner's floor are
            // top-level drawings of this project; the First floor drawings have a parent or belong
            // to another project.
            db.Insert("alcPMDrawings", d1, projGID, Guid.Empty, "Ground floor");
            db.Insert("alcPMDrawings", Guid.NewGuid(), projGID, Guid.NewGuid(), "First floor");
            db.Insert("alcPMDrawings", Guid.NewGuid(), Guid.NewGuid(), Guid.Empty, "First floor");
            db.Insert("alcPMDrawings", Guid.NewGuid(), projGID, Guid.Empty, "Owner's floor");

            // A drawing doesn't clash with itself, so d1 gets false for its own title while any
            // other GUID gets true.
            Assert.False(svc.DrawingExistsInProject(d1.ToString(), "Ground floor"));
            Assert.True(svc.DrawingExistsInProject(Guid.NewGuid().ToString(), "Ground floor"));
            // First floor exists only under a parent or in another project, so it gives false.
            Assert.False(svc.DrawingExistsInProject(Guid.NewGuid().ToString(), "First floor"));
            // A title containing a single quote is still matched.
            Assert.True(svc.DrawingExistsInProject(Guid.NewGuid().ToString(), "Owner's floor"));
        }

        [Fact]
        public void ProjectSettingsAreStored()
        {
            var svc = OpenEstimate();
            svc.SaveTemplateParams(new MemoryStream(new byte[] { 1, 2, 3 }));
            // The second save replaces the first, so only 4, 5 comes back.
            svc.SaveTemplateParams(new MemoryStream(new byte[] { 4, 5 }));
            Assert.Equal(new byte[] { 4, 5 }, svc.LoadTemplateParams().ToArray());

            // The flags are stored as passed, quotes included.
            svc.UpdateProjectFlags(svc.ProjGID, "A=1;B='x'");
            Assert.Equal("A=1;B='x'", db.Query("Select ProjFlags From alcPMProjects").Rows[0][0]);
            Assert.True(svc.ConnectionIsValid());
        }

        [Fact]
        public void ProjCodeExistsCountsEveryOtherProject()
        {
            var svc = OpenEstimate();
            var own = new Guid(svc.ProjGID);
            // The project's own code (7) doesn't count against it.
            Assert.False(svc.ProjCodeExists(own, "(7)"));
            Assert.False(svc.ProjCodeExists(own, "X"));
            db.Insert("alcPMProjects", Guid.NewGuid(), "X", "X", 0, "");
            Assert.True(svc.ProjCodeExists(own, "X"));
            // Two other projects with the same code still give true.
            db.Insert("alcPMProjects", Guid.NewGuid(), "X", "X", 0, "");
            Assert.True(svc.ProjCodeExists(own, "X"));
        }

        [Fact]
        public void DatabaseVersions()
        {
            var svc = OpenEstimate();
            var status = db.Query("Select DBVersion, DBApp From alcDBStatus").Rows.Cast<DataRow>().Single();
            // A new database gets DBVersion 1.000, DBApp 10 and extended version 16.
            Assert.Equal("1.000", status["DBVersion"]);
            Assert.Equal(10, status["DBApp"]);
            Assert.Equal(16, db.Query("Select VersionId From alcDBStatusEx").Rows[0][0]);

            // Rebuilds the version 15 layout, where WPGID alone is the key of the interface table.
            // In that layout one WPGID can't appear for two estimates.
            db.Datastore.DropConstraint("alcPMWPsInterfaceToBzprc", "alcPMWPsInterfaceToBzprc_I00");
            db.Datastore.AddPrimaryKey("alcPMWPsInterfaceToBzprc", "alcPMWPsInterfaceToBzprc_I00", "WPGID");
            db.Datastore.ExecScript("Update alcDBStatusEx Set VersionId = 15");
            var wp = Guid.NewGuid();
            db.Insert("alcPMWPsInterfaceToBzprc", wp, 7, 0, 1);
            Assert.ThrowsAny<Exception>(() => db.Insert("alcPMWPsInterfaceToBzprc", wp, 8, 0, 1));

            // Initialize finds version 15. Afterwards the same WPGID can be inserted for estimate
            // 8, and the version reads 16 again.
            new bzprcProjectsHostServices(db.Spec).Initialize();

            db.Insert("alcPMWPsInterfaceToBzprc", wp, 8, 0, 1);
            Assert.Equal(16, db.Query("Select VersionId From alcDBStatusEx").Rows[0][0]);
        }

        [Fact]
        public void ImportProjectCopiesTheOriginalEstimatesProject()
        {
            db.AddEstimate(7);
            var original = OpenEstimate();
            // The measurement hangs on the Subcontract WP of estimate 7 (3:73).
            var msrmnt = db.AddMeasurement(new Guid(original.ProjGID), WP(3, 73), 4.5);
            db.AddEstimate(9);
            // Maps id 73 of the original estimate to id 93 of estimate 9.
            db.Insert("WBS_COPY", 9, 73, 93);
            // 71 is both a cost centre and a product of estimate 7: no single match, not copied.
            db.Insert("WBS_COPY", 9, 71, 91);
            // OriginalId names the estimate whose project is copied.
            db.Spec.ServiceSpecificFlags = "EstimateId=9;OriginalId=7";

            Assert.True(new bzprcProjectsHostServices(db.Spec).ImportProject(Guid.NewGuid(), "", ""));

            // Only the single-match row is copied. It keeps the WP GUID of 3:73 and takes the new
            // id 93.
            var copied = db.Query("Select WPGID, bzprcId From alcPMWPsInterfaceToBzprc Where bzprcEstimateId = 9").Rows.Cast<DataRow>().Single();
            Assert.Equal(WP(3, 73), copied["WPGID"]);
            Assert.Equal(93, copied["bzprcId"]);
            // Opening estimate 9 afterwards adds its other rows. The copied WP keeps the
            // original's measurement, so Subcontract shows 4.5.
            var svc = OpenEstimate("EstimateId=9");
            var tree = svc.LoadWBSMeasurementsTree(Guid.NewGuid(), null).Rows.Cast<DataRow>().ToList();
            var product = tree.Single(r => (string)r["WPDescr"] == "Subcontract");
            Assert.Equal(4.5, product["Qnt"]);
            var m = tree.Single(r => r["MSRMNTGID"].Equals(msrmnt));
            Assert.Equal(product["WPGID"], m["ObjParentGID"]);
            Assert.Equal(4.5, m["Qnt"]);

            db.Spec.ServiceSpecificFlags = "EstimateId=9;OriginalId=7";
            // A second import of estimate 9 throws ProjectCodeAlreadyExists and adds no project.
            // The count stays at 2: the projects of estimates 7 and 9.
            var ex = Assert.Throws<Exception>(() => new bzprcProjectsHostServices(db.Spec).ImportProject(Guid.NewGuid(), "", ""));
            Assert.Equal("ProjectCodeAlreadyExists", ex.Message);
            Assert.Equal(2L, db.Query("Select Count(*) From alcPMProjects").Rows[0][0]);
        }

        [Fact]
        public void CallsThatNeedTheEstimateThrowWithoutIt()
        {
            // InitProject throws when EstimateId is missing, and throws FormatException when it
            // isn't a number.
            Assert.Throws<Exception>(() => OpenEstimate(""));
            Assert.Throws<FormatException>(() => OpenEstimate("EstimateId=x"));
        }
    }
}
