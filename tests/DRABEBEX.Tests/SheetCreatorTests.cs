/*
 * Tests revision handling in the sheet creator. SgRevApi creates numbering sequences in a model,
 * attaches one to a revision, and reorders and merges revisions. SgRevisionRow's logic is checked
 * against a static Catalog of revision info, without a model. The second test assigns that
 * Catalog, which is shared static state read by the row's properties.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Xunit;

namespace DRABEBEX.Tests
{
    public class SheetCreatorTests
    {
        [Fact]
        public void RevisionsJob_CreatesSequenceAndSetsItOnARevision()
        {
            var m = new Model();
            // The R-01 asserted below comes from the R- prefix and a two-digit number starting at
            // 1; a null return means no error.
            string err = m.Tx(() => SgRevApi.CreateSequence(m.Doc, true, "Client", "R-", "", 1, 2, ""));
            Assert.Null(err);
            var seq = SgRevApi.GetSequences(m.Doc).Single(s => s.Name == "Client");
            var rev = m.Tx(() => Revision.Create(m.Doc));
            m.Tx(() => SgRevApi.SetSeqId(rev, seq.Id));
            Assert.Equal(seq.Id, SgRevApi.GetSeqId(rev));
            Assert.Equal("R-01", rev.RevisionNumber);

            // Letters come from the alphabet list; a name already in use comes back as a message.
            Assert.Null(m.Tx(() => SgRevApi.CreateSequence(m.Doc, false, "Letters", "", "", 0, 0, "A, B")));
            // Reusing the name Client returns a message, and the count below stays at 2.
            Assert.NotNull(m.Tx(() => SgRevApi.CreateSequence(m.Doc, true, "Client", "", "", 1, 1, "")));
            Assert.Equal(2, SgRevApi.GetSequences(m.Doc).Count);

            // Move Up / Down and Merge reach the revisions.
            var rev2 = m.Tx(() => Revision.Create(m.Doc));
            // The list order sets the sequence numbers, so rev2 becomes 1 and rev becomes 2.
            Assert.Null(m.Tx(() => SgRevApi.Reorder(m.Doc, new List<ElementId> { rev2.Id, rev.Id })));
            Assert.Equal((1, 2), (rev2.SequenceNumber, rev.SequenceNumber));
            // Merging rev2 leaves rev as the only revision in the model.
            Assert.Null(m.Tx(() => SgRevApi.Merge(rev2, false)));
            Assert.Equal(rev.Id, new FilteredElementCollector(m.Doc).OfClass(typeof(Revision)).Single().Id);
        }

        [Fact]
        public void RevisionRow_CurrentIsLatestIssuedAndTextFollowsSequence()
        {
            // Builds catalog entries whose text and date follow their sequence number; for
            // example, sequence 3 gives "R3" and "d3".
            SgRevInfo Rev(int id, int seq, bool issued) => new SgRevInfo { Id = new ElementId((long)id), Seq = seq, NumberText = "R" + seq, Issued = issued, Date = "d" + seq };
            // The ids are 11, 12 and 13 with sequences 3, 1 and 2, and 11 is the only one not
            // issued.
            SgRevisionRow.Catalog = new[] { Rev(11, 3, false), Rev(12, 1, true), Rev(13, 2, true) }.ToDictionary(r => r.Id);
            var ids = SgRevisionRow.Catalog.Keys.ToList();
            var row = new SgRevisionRow { OrigCurrentId = ids[1] };
            row.OrigAdditional.UnionWith(ids);
            row.StagedAdditional.UnionWith(ids);

            // Of the issued ids, 12 has sequence 1 and 13 has sequence 2, so 13 wins; a list
            // holding only unissued ids gives InvalidElementId.
            Assert.Equal(ids[2], SgRevisionRow.PickCurrent(ids));
            Assert.Equal(ElementId.InvalidElementId, SgRevisionRow.PickCurrent(new[] { ids[0] }));
            // The text is ordered by sequence, R1 to R3, although the catalog order is 3, 1, 2.
            Assert.Equal("R1, R2, R3", row.RevText);
            // An unchanged row shows the model's current revision; an edited one works it out again.
            Assert.False(row.IsDirty);
            // The current id is 12, so the date is d1.
            Assert.Equal("d1", row.CurDate);
            row.StagedAdditional.Remove(ids[1]);
            // With 12 staged out, 11 and 13 remain and the only issued one is 13, so its date d2
            // is shown.
            Assert.Equal(1, row.State);
            Assert.Equal("d2", row.CurDate);
        }
    }
}
