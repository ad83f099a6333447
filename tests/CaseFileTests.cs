using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BelneLia.TorroRex.Infrastructure;
using Xunit;

namespace BelneLia.TorroRex.AfamData.Tests
{
    public class CaseFileTests
    {
        private static readonly AfamCaseManager _manager = AfamCaseManager.GetCaseManager();

        // Names, cuts, properties and values of the raw and distillation input tables, as text.
        private static string Dump(IAfamAssay a)
        {
            StringBuilder sb = new StringBuilder(a.Name);
            var tables = ((IAfamAssayTable)a).namedRawDataCuts.ToList();
            tables.Add(new KeyValuePair<string, IAfamPropertiesForCutsTable>("Dist", a.DistillationData));
            foreach (KeyValuePair<string, IAfamPropertiesForCutsTable> kv in tables)
            {
                IAfamPropertiesForCutsTable t = kv.Value;
                sb.Append(" [" + kv.Key);
                foreach (IAfamCutDescription cut in t.Cuts.Cuts)
                    sb.Append(" " + cut.Name + ":" + cut.LowerTemperature.ValueSI + "-" + cut.UpperTemperature.ValueSI);
                foreach (IAfamPropertyInstance p in t.Properties.PropertyInstances)
                    sb.Append(" " + p.Property.Name + (p.Parameter == null ? "" : "@" + p.Parameter.ValueSI));
                for (int i = 0; i < t.Cuts.Length; i++)
                    for (int j = 0; j < t.Properties.Length; j++)
                        sb.Append(" " + (t[i, j] == null ? "-" : t[i, j].ValueSI.ToString()));
                sb.Append("]");
            }
            return sb.ToString();
        }

        private static string DumpAll(IAfamCase c)
        {
            return string.Join("; ", c.Assays.OrderBy(a => a.Name).Select(Dump));
        }

        // A new case with three plain assays, A, B and C, whose sulfur is scaled 1, 2 and 3.
        private static AfamCase CaseOfThreeAssays()
        {
            AfamCase theCase = Cases.New();
            Cases.PlainAssay(theCase, "A", 1);
            Cases.PlainAssay(theCase, "B", 2);
            Cases.PlainAssay(theCase, "C", 3);
            return theCase;
        }

        // Assays listed, copies independent, names unique.
        [Fact]
        public void AssaysCreatedCopiedRenamedRemoved()
        {
            AfamCase c = Cases.New();
            IAfamAssay a = Cases.PlainAssay(c, "A", 1);
            Assert.Null(c.CreateAssay("A"));
            ((AfamAssayFlashAssay)((AfamAssay)a).FlashAssay).BulkTable.CreateAt(0, 0).SetValueSI(850.0);
            IAfamAssay b = c.CopyAssay(a, "B");
            Assert.Equal(850.0, ((AfamAssayFlashAssay)((AfamAssay)b).FlashAssay).BulkTable[0, 0].ValueSI);
            Assert.Null(c.CopyAssay(a, "B"));
            Assert.Equal(Dump(a).Substring(1), Dump(c.CopyAssayParallel(a, "P")).Substring(1));
            Assert.Null(c.CopyAssayParallel(a, "P"));
            ((IAfamAssayTable)b).namedRawDataCuts["Cuts"][0, 2].SetValueSI(9.0);
            Assert.Equal(0.02, ((IAfamAssayTable)a).namedRawDataCuts["Cuts"][0, 2].ValueSI);
            Assert.False(c.RenameAssay(b, "A"));
            Assert.True(c.RenameAssay(b, "C"));
            Assert.Same(b, c.FindAssay("C"));
            Assert.Null(c.FindAssay("B"));
            Assert.Equal(new[] { "A", "C", "P" }, c.Assays.Select(x => x.Name).OrderBy(n => n));
            Assert.True(c.RemoveAssay("C"));
            Assert.True(c.RemoveAssay("P"));
            Assert.True(c.RemoveAssay(a));
            Assert.False(c.RemoveAssay("A"));
            Assert.Empty(c.Assays);
        }

        // Saved in the current layout and in "V8.7", reopened from the file, found equal.
        [Theory]
        [InlineData("")]
        [InlineData("V8.7")]
        public void SavedCaseReopensEqual(string layout)
        {
            AfamCase c = Cases.New();
            Cases.PlainAssay(c, "A", 1);
            Cases.PlainAssay(c, "B", 2);
            string before = DumpAll(c), f = Cases.TempFile();
            Assert.Contains("Distillation Mass @ X Pct@50", before);
            Assert.True(_manager.SaveCaseAs(c, f, layout));
            Assert.False(c.IsDirty);
            _manager.CloseCase(c);
            AfamCase r = Cases.Open(f);
            Assert.Equal(before, DumpAll(r));
            _manager.CloseCase(r);
        }

        // A reopened case loads assays on demand; saved in place after one is changed, one
        // renamed and one removed unloaded, the file holds the rest unchanged.
        [Fact]
        public void SaveInPlaceKeepsUnloadedAssays()
        {
            AfamCase c = CaseOfThreeAssays();
            string f = Cases.TempFile();
            Assert.True(_manager.SaveCaseAs(c, f));
            _manager.CloseCase(c);
            AfamCase r = Cases.Open(f);
            ((IAfamAssayTable)r.FindAssay("A")).namedRawDataCuts["Cuts"][0, 2].SetValueSI(0.5);
            Assert.True(r.RenameAssay(r.FindAssay("B"), "Z"));
            Assert.True(r.RemoveAssay("C"));
            Assert.True(_manager.SaveCase(r));
            _manager.CloseCase(r);
            Assert.False(_manager.SaveCase(r));
            AfamCase r2 = Cases.Open(f);
            Assert.Equal(new[] { "A", "Z" }, r2.Assays.Select(x => x.Name).OrderBy(n => n));
            Assert.Equal(0.5, ((IAfamAssayTable)r2.FindAssay("A")).namedRawDataCuts["Cuts"][0, 2].ValueSI);
            Assert.Equal(0.04, ((IAfamAssayTable)r2.FindAssay("Z")).namedRawDataCuts["Cuts"][0, 2].ValueSI);
            _manager.CloseCase(r2);
            // Opened for reading, as PeekInCase does, then stored in place.
            AfamRandomFile readFile = new AfamRandomFile();
            readFile.Open(f, FileMode.Open, FileAccess.Read);
            AfamCase peeked = new AfamCase(_manager, readFile);
            peeked.Load();
            Assert.True(peeked.Store());
            peeked.Close();
            AfamCase r3 = Cases.Open(f);
            Assert.Equal(0.5, ((IAfamAssayTable)r3.FindAssay("A")).namedRawDataCuts["Cuts"][0, 2].ValueSI);
            _manager.CloseCase(r3);
            // Beads used directly: writer and reader in using blocks, a bead read before any write,
            // and a read bead's number released and handed out again.
            AfamRandomFile beads = new AfamRandomFile();
            beads.Open(Cases.TempFile(), FileMode.Create, FileAccess.ReadWrite);
            int bead = beads.AllocateBead();
            using (BinaryWriter writer = beads.Writer(bead))
            {
                writer.Write(7);
            }
            using (BinaryReader reader = beads.Reader(bead))
            {
                Assert.Equal(7, reader.ReadInt32());
            }
            Assert.Equal(7, beads.Reader(bead).ReadInt32());
            Assert.Equal(0, beads.Reader(beads.AllocateBead()).BaseStream.Length);
            beads.FreeAllocatedSpace(bead);
            Assert.Equal(0, beads.Reader(beads.AllocateBead()).BaseStream.Length);
            beads.Close(false);
        }

        // Saving onto a file that another open case holds is refused; a missing file can't be opened.
        [Fact]
        public void FileConflictsRefused()
        {
            AfamCase c = Cases.New(), d = Cases.New();
            string f = Cases.TempFile();
            Assert.True(_manager.SaveCaseAs(c, f));
            Assert.Throws<Exception>(() => _manager.SaveCaseAs(d, f));
            _manager.CloseCase(c);
            Assert.Throws<FileNotFoundException>(() => _manager.OpenCaseLicenseCheck(Cases.TempFile(), false, false));
        }

        // Save-as without keeping the file open; the case keeps its assays.
        [Fact]
        public void SaveAsWithoutOpenWritesFile()
        {
            AfamCase c = Cases.New();
            Cases.PlainAssay(c, "A", 1);
            string f = Cases.TempFile();
            Assert.True(_manager.SaveAsWithoutOpen(c, f));
            AfamCase r = Cases.Open(f);
            Assert.Equal(DumpAll(c), DumpAll(r));
            _manager.CloseCase(r);
            // Reopened, saved this way with its assays unloaded, then saved as another file: that
            // file holds the assays too.
            AfamCase unloaded = Cases.Open(f);
            Assert.True(_manager.SaveAsWithoutOpen(unloaded, Cases.TempFile()));
            AfamCase r2 = Cases.SaveAndReopen(unloaded);
            Assert.Equal(DumpAll(c), DumpAll(r2));
            _manager.CloseCase(r2);
        }

        // The exported file holds just the chosen assays, with their tables.
        [Fact]
        public void ExportCarriesChosenAssays()
        {
            AfamCase c = CaseOfThreeAssays();
            string f = Cases.TempFile();
            AfamCase e = Cases.New();
            e.ExportAssays(c, f, new List<string> { "A", "C" });
            _manager.CloseCase(e);
            AfamCase r = Cases.Open(f);
            Assert.Equal(Dump(c.FindAssay("A")) + "; " + Dump(c.FindAssay("C")), DumpAll(r));
            _manager.CloseCase(r);

            // An assay list saved for export with a name given twice reads back as that one assay.
            AfamRandomFile file = new AfamRandomFile();
            file.Open(null, FileMode.Create, FileAccess.ReadWrite);
            AfamAssaysInCase list = new AfamAssaysInCase(file, c), back = new AfamAssaysInCase(file, c);
            list.AddWrapper(new AfamAssayWrapper(file, c, (AfamAssay)c.FindAssay("A")));
            MemoryStream stream = new MemoryStream();
            list.Save(stream, new List<string> { "A", "A" });
            stream.Position = 0;
            back.Restore(stream);
            Assert.Equal(new[] { "A" }, back.AssayDescriptions.Select(d => d.Name));
        }

        // Assays and values arrive from another file, names made unique, with or without
        // keeping their Guids.
        [Fact]
        public void ImportGivesUniqueNamesAndValues()
        {
            AfamCase src = Cases.New();
            Cases.PlainAssay(src, "A", 1);
            Cases.PlainAssay(src, "A - 1", 2);
            string f = Cases.TempFile();
            Assert.True(_manager.SaveCaseAs(src, f));
            _manager.CloseCase(src);
            AfamCase c = Cases.New();
            Cases.PlainAssay(c, "A", 3);
            AfamCase other = Cases.Open(f);
            c.ImportAssays(other);
            c.ImportAssayGUIDs(other);
            Assert.NotEqual(other.FindAssay("A").uuid, c.FindAssay("A - 1").uuid);
            Assert.Equal(other.FindAssay("A").uuid, c.FindAssay("A - 3").uuid);
            _manager.CloseCase(other);
            Assert.Equal(new[] { "A", "A - 1", "A - 2", "A - 3", "A - 4" }, c.Assays.Select(x => x.Name).OrderBy(n => n));
            Assert.Equal(0.02, ((IAfamAssayTable)c.FindAssay("A - 1")).namedRawDataCuts["Cuts"][0, 2].ValueSI);
            Assert.Equal(0.04, ((IAfamAssayTable)c.FindAssay("A - 2")).namedRawDataCuts["Cuts"][0, 2].ValueSI);
            Assert.Null(c.ImportValues(null));
        }

        // Characterized values of an assay in a file are imported into the assay of that name; a case
        // that has the file open stays open.
        [Fact]
        public void ImportValuesCarriesCharacterization()
        {
            AfamCase src = Cases.New();
            AfamAssayTable a = Cases.PlainAssay(src, "A", 1);
            Assert.True(a.Characterize());
            string f = Cases.TempFile();
            Assert.True(_manager.SaveCaseAs(src, f));
            _manager.CloseCase(src);
            AfamCase c = Cases.New();
            Cases.PlainAssay(c, "A", 1);
            AfamAssay imported = (AfamAssay)_manager.ImportAssayValues(c, "A", f);
            Assert.Same(c.FindAssay("A"), imported);
            Assert.Equal(a.InitialBoilingPoint.ValueSI, imported.InitialBoilingPoint.ValueSI);
            Assert.Equal(AfamAssayStatus.Successful, imported.Description.CCStatus);
            AfamCase openElsewhere = Cases.Open(f);
            Assert.Same(imported, _manager.ImportAssayValues(c, "A", f));
            Assert.True(_manager.SaveCase(openElsewhere));
            _manager.CloseCase(openElsewhere);
        }

        // A reopened case with one of three assays loaded is saved as a new file; that file holds all three.
        [Fact]
        public void SaveAsOfPartlyLoadedCaseKeepsEveryAssay()
        {
            AfamCase theCase = CaseOfThreeAssays();
            string before = DumpAll(theCase);
            AfamCase reopened = Cases.SaveAndReopen(theCase);
            Assert.Equal(0.02, ((IAfamAssayTable)reopened.FindAssay("A")).namedRawDataCuts["Cuts"][0, 2].ValueSI);
            Assert.Equal(before, DumpAll(Cases.SaveAndReopen(reopened)));
        }
    }
}
