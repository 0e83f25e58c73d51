/*
 * Tests ProfileMerger, XmlTools, the profiling session handled by the running service, and the
 * frame checks of PpProtocolCodec and Command. The profile documents are small ones built by
 * ServiceFixture.ProfileXml. Values flattens the values of one info into "text@srcKey" pairs, so
 * each assertion checks both a value and the source key it belongs to. The class shares the
 * service fixture, and its network test uses the fixture's port and its own account, rulesuser01.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml;
using PortablePersonality.Protocol;
using PortablePersonality.Service;
using Xunit;

namespace P2Service.Tests
{
    /// <summary>The rules that the jobs rest on: merging, session checks, sources and the frame.</summary>
    [Collection("service")]
    public class RuleTests
    {
        /// <summary>
        /// Both Guids are new on every run, so each expected string is built from them rather than
        /// written out.
        /// </summary>
        private static readonly Guid S1 = Guid.NewGuid(), S2 = Guid.NewGuid();
        private ServiceFixture m_fixture;

        public RuleTests(ServiceFixture fixture)
        {
            m_fixture = fixture;
        }

        private static XmlDocument Doc(string xml)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(xml);
            return doc;
        }

        /// <summary>
        /// With a single source, every value in the profile carries src key 1.
        /// </summary>
        private static XmlDocument Profile(Guid source, ulong version, params string[] itemsAndCounts)
        {
            return Doc(ServiceFixture.ProfileXml(new[] { source }, version, itemsAndCounts));
        }

        private static string Values(XmlDocument doc, string item, string info = "count")
        {
            // For example, an info count with value 3 from key 1 and value 5 from key 2 gives
            // "3@1;5@2", in document order.
            return string.Join(";", doc.SelectNodes("//item[@id='" + item + "']/info[@id='" + info + "']/value").Cast<XmlNode>().Select(n => n.InnerText + "@" + n.Attributes["src"].Value));
        }

        private static XmlDocument Clean(XmlDocument dirty)
        {
            XmlDocument clean;
            // Asserting here means a failed conversion stops the test at this point.
            Assert.True(ProfileMerger.CreateCleanProfile(dirty, out clean));
            return clean;
        }

        [Fact]
        public void AddProfiles_KeepsEachSourcesValue_AndTheCleanFormAddsThem()
        {
            XmlDocument result = Profile(S1, 1, "color", "3");
            List<string> errors = new List<string>();
            // S2 joins the result as source key 2, keeping its version 4.
            Assert.True(ProfileMerger.AddProfiles(Profile(S2, 4, "color", "5", "size", "2"), ref result, ref errors));

            Assert.Equal(new[] { S1 + "@1", S2 + "@4" }, result.SelectNodes("/root/sources/src").Cast<XmlNode>().Select(n => n.InnerText + "@" + n.Attributes["ver"].Value));
            Assert.Equal("3@1;5@2", Values(result, "color"));
            // The merge key value is not doubled. Its single value "color" gets the src list
            // "1;2".
            Assert.Equal("color@1;2", Values(result, "color", "name"));
            // Count is PLUS_KEY, so the clean form sums the values per source: 3 + 5 = 8.
            Assert.Equal("8", Clean(result).SelectSingleNode("/pp/prefs/color/count").InnerText);

            // a value that cannot be merged is reported, and the result's info stays as it was
            XmlDocument unmerged = Profile(S1, 1, "color", "3");
            // AddProfiles still returns true. The non-numeric value is written to errors, and x
            // ends up beside 3, both under key 1.
            Assert.True(ProfileMerger.AddProfiles(Profile(S1, 2, "color", "x"), ref unmerged, ref errors));
            // The errors list is shared, so Single also shows that the first merge reported
            // nothing.
            Assert.Single(errors);
            Assert.Equal("3@1;x@1", Values(unmerged, "color"));
        }

        [Fact]
        public void AddProfiles_GivesAnItemOnlyTheLeftHasTheResultsKeysOfItsSources()
        {
            Guid s3 = Guid.NewGuid();
            XmlDocument result = Doc(ServiceFixture.ProfileXml(new[] { S1, S2 }, 1, "color", "3", "size", "4"));
            List<string> errors = new List<string>();
            // On the right, S2 has key 1 and s3 has key 2. Their values are renumbered to the
            // result's keys: S2 keeps 2, and s3 gets the new key 3.
            Assert.True(ProfileMerger.AddProfiles(Doc(ServiceFixture.ProfileXml(new[] { S2, s3 }, 5, "pop", "5", "rap", "6")), ref result, ref errors));

            Assert.Equal("5@2", Values(result, "pop"));
            Assert.Equal("rap@3", Values(result, "rap", "name"));
            // S2 keeps the version it had in the result, 1, while s3 comes in with 5.
            Assert.Equal(new[] { "1:" + S1 + "@1", "2:" + S2 + "@1", "3:" + s3 + "@5" }, result.SelectNodes("/root/sources/src").Cast<XmlNode>().Select(n => n.Attributes["key"].Value + ":" + n.InnerText + "@" + n.Attributes["ver"].Value));
        }

        [Fact]
        public void SubtractProfiles_LeavesTheChange_AddKeyBothWays_PlusKeyOnlyUpwards()
        {
            // Placeholder {0} fills both add and plus, and {1} fills product.
            string xml = "<?xml version=\"1.0\"?><root><sources><src key=\"1\" ver=\"1\">" + S1 + "</src></sources><list id=\"profile\"><list id=\"prefs\" mergekeys=\"name\"><item id=\"color\">"
                + "<info id=\"name\" mergemode=\"1\"><value src=\"1\">color</value></info><info id=\"add\" mergemode=\"" + (int)PpMergeMode.ADD_KEY + "\"><value src=\"1\">{0}</value></info>"
                + "<info id=\"plus\" mergemode=\"" + (int)PpMergeMode.PLUS_KEY + "\"><value src=\"1\">{0}</value></info>"
                + "<info id=\"product\" mergemode=\"" + (int)PpMergeMode.MULTIPLY_KEY + "\"><value src=\"1\">{1}</value></info></item></list></list></root>";
            List<string> errors = new List<string>();

            XmlDocument up = Doc(string.Format(xml, 3, "2.5"));
            // The result becomes the change from its old values to the left's: add 5 − 3 = 2, plus
            // 2, and product 7.5 / 2.5 = 3.
            Assert.True(ProfileMerger.SubtractProfiles(Doc(string.Format(xml, 5, "7.5")), ref up, ref errors));
            Assert.Equal("2@1", Values(up, "color", "add"));
            Assert.Equal("2@1", Values(up, "color", "plus"));
            Assert.Equal("3@1", Values(up, "color", "product"));

            XmlDocument down = Doc(string.Format(xml, 5, 1));
            Assert.True(ProfileMerger.SubtractProfiles(Doc(string.Format(xml, 3, 1)), ref down, ref errors));
            Assert.Equal("-2@1", Values(down, "color", "add"));
            // Going down, ADD_KEY gives 3 − 5 = −2, while PLUS_KEY stops at 0.
            Assert.Equal("0@1", Values(down, "color", "plus"));
        }

        [Fact]
        public void UpdateProfile_ReplacesANewerSourcesPart_IgnoresAnOlderOne()
        {
            List<string> errors = new List<string>();
            XmlDocument both = Profile(S1, 2, "color", "3");
            Assert.True(ProfileMerger.AddProfiles(Profile(S2, 2, "color", "4"), ref both, ref errors));
            // The old profile has S1 and S2, both at version 2, with color values 3 under key 1
            // and 4 under key 2.
            DirtyMemoryProfile old = XmlTools.CreateDirtyMemoryProfile(new MemoryProfile("rulesuser01", both));

            // S1 at version 1 is older than the stored version 2, so nothing changes.
            Assert.True(ProfileMerger.UpdateProfile(XmlTools.CreateDirtyMemoryProfile(new MemoryProfile("rulesuser01", Profile(S1, 1, "color", "9"))), ref old, ref errors));
            Assert.Equal("3@1;4@2", Values(old.Xml, "color"));

            // S1 at version 3 is newer, so its value 9 is not involved and 3 is replaced by 7. The
            // new value follows S2's in document order.
            Assert.True(ProfileMerger.UpdateProfile(XmlTools.CreateDirtyMemoryProfile(new MemoryProfile("rulesuser01", Profile(S1, 3, "color", "7"))), ref old, ref errors));
            Assert.Equal("4@2;7@1", Values(old.Xml, "color"));
            // False sorts before true, so S2's entry comes first whatever order Sources returns.
            Assert.Equal(new[] { S2 + "@2", S1 + "@3" }, old.Sources.Select(s => s.Guid + "@" + s.Version).OrderBy(s => s.StartsWith(S1.ToString())));

            // every source newer: the update replaces the profile, its sources too
            Assert.True(ProfileMerger.UpdateProfile(XmlTools.CreateDirtyMemoryProfile(new MemoryProfile("rulesuser01", Doc(ServiceFixture.ProfileXml(new[] { S1, S2 }, 4, "color", "1", "size", "2")))), ref old, ref errors));
            Assert.Equal(new[] { S1 + "@4", S2 + "@4" }, old.Sources.Select(s => s.Guid + "@" + s.Version).OrderBy(s => s.StartsWith(S2.ToString())));
        }

        [Fact]
        public void ValidateAndRepair_MergesDuplicates_DropsInvalidInfos_RejectsEmptyProfiles()
        {
            // The only value "1" with src 1 is the size item's count. The inserted info, with the
            // undefined merge mode 77, therefore lands in that item.
            XmlDocument doc = Doc(ServiceFixture.ProfileXml(new[] { S1 }, 1, "color", "3", "color", "5", "size", "1")
                .Replace("<value src=\"1\">1</value>", "<value src=\"1\">1</value></info><info id=\"bad\" mergemode=\"77\"><value src=\"1\">x</value>"));
            List<string> errors = new List<string>();
            Assert.True(ProfileMerger.ValidateAndRepairProfile(ref doc, ref errors));
            // The two color items are merged, and their PLUS_KEY counts add up to 8.
            Assert.Equal("8@1", Values(doc, "color"));
            Assert.Empty(doc.SelectNodes("//info[@id='bad']"));
            Assert.Equal("1@1", Values(doc, "size"));

            // every invalid source is dropped, not only the first
            XmlDocument badSources = Doc(ServiceFixture.ProfileXml(new[] { S1 }, 1, "color", "3").Replace("</sources>", "<src>" + S2 + "</src><src>" + S2 + "</src></sources>"));
            Assert.True(ProfileMerger.ValidateAndRepairProfile(ref badSources, ref errors));
            Assert.Equal(S1.ToString(), badSources.SelectSingleNode("/root/sources").InnerText);

            XmlDocument empty = Doc("<root><sources/><list id=\"profile\"/></root>");
            // A profile with no sources and no nodes is refused with false.
            Assert.False(ProfileMerger.ValidateAndRepairProfile(ref empty, ref errors));
        }

        [Fact]
        public void CleanProfile_CombinesValuesByMergeMode()
        {
            string info = "<info id=\"{0}\" mergemode=\"{1}\"><value src=\"1\">{2}</value><value src=\"2\">{3}</value></info>";
            // The key info loses its second value, and union's first value is given to both
            // sources through src "1;2".
            XmlDocument dirty = Doc("<?xml version=\"1.0\"?><root><sources><src key=\"1\" ver=\"1\">" + S1 + "</src><src key=\"2\" ver=\"1\">" + S2 + "</src></sources>"
                + "<list id=\"profile\"><info id=\"level\" mergemode=\"1\"><value src=\"1\">4</value></info><list id=\"prefs\"><info id=\"volume\" mergemode=\"1\"><value src=\"1\">7</value></info><item id=\"all\">"
                + string.Format(info, "key", (int)PpMergeMode.MERGE_KEY, "k", "k").Replace("<value src=\"2\">k</value>", "")
                + string.Format(info, "union", (int)PpMergeMode.UNION, "a", "b").Replace("src=\"1\"", "src=\"1;2\"")
                + string.Format(info, "product", (int)PpMergeMode.MULTIPLY_KEY, "2", "1.5")
                + string.Format(info, "and", (int)PpMergeMode.AND_KEY, "true", "false")
                + string.Format(info, "or", (int)PpMergeMode.OR_KEY, "true", "false")
                + string.Format(info, "xor", (int)PpMergeMode.XOR_KEY, "true", "true")
                + "<list id=\"sub\"><info id=\"deep\" mergemode=\"1\"><value src=\"1\">d</value></info></list>"
                + "</item></list></list></root>");
            CultureInfo culture = CultureInfo.CurrentCulture;
            // The de-DE culture uses a decimal comma, so reading "1.5" with the current culture
            // would fail. The finally block puts the culture back for the other tests.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE"); // numbers in the profiles have a decimal point, whatever the culture
            XmlDocument cleanDoc;
            try
            {
                cleanDoc = Clean(dirty);
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }
            // The list "profile" becomes the root element pp. Infos, lists and items become
            // elements named by their ids.
            Assert.Equal("4", cleanDoc.SelectSingleNode("/pp/level").InnerText);
            Assert.Equal("7", cleanDoc.SelectSingleNode("/pp/prefs/volume").InnerText);
            XmlNode all = cleanDoc.SelectSingleNode("/pp/prefs/all");
            // The texts are sorted so the assertion does not depend on the order the clean form
            // writes them in.
            Func<string, string> clean = id => string.Join(";", all.SelectNodes(id).Cast<XmlNode>().Select(n => n.InnerText).OrderBy(v => v));
            Assert.Equal("k", clean("key"));
            // The value held by both sources appears once per source, which gives a twice.
            Assert.Equal("a;a;b", clean("union"));
            // Here 2 × 1.5 = 3, and the boolean results follow and, or and xor: false, true, and
            // true xor true = false.
            Assert.Equal("3", clean("product"));
            Assert.Equal("False", clean("and"));
            Assert.Equal("True", clean("or"));
            Assert.Equal("False", clean("xor"));
            Assert.Equal("d", all.SelectSingleNode("sub/deep").InnerText);
        }

        [Fact]
        public void ProfilingSession_CorrectsMergeModes_MergesDuplicateKeys_DisconnectsOnUnknownParent()
        {
            Guid provider = Guid.NewGuid();
            using (AppClient app = new AppClient(m_fixture.Port))
            {
                app.StartSession("rulesuser01", provider, PpProfilingMode.Normal);
                app.Item("color", "prefs");
                // The merge key "name" is sent with PLUS_KEY and count with the undefined mode 77.
                // The service replaces both modes, as asserted below.
                app.Info("name", "color", PpMergeMode.PLUS_KEY, "prefs/color");
                app.Info("count", "3", (PpMergeMode)77, "prefs/color");
                // The same item is sent a second time. Its infos join the first one, leaving one
                // color item.
                app.Item("color", "prefs");
                app.Info("name", "color", PpMergeMode.MERGE_KEY, "prefs/color");
                app.Info("size", "9", PpMergeMode.ADD_KEY, "prefs/color");
                // a merge key of the outer item sent after the nodes of a list inside it
                app.Item("shape", "prefs");
                // The payload follows the same order as StartSession's list: id "sub", an empty
                // string array, merge keys ["key2"], and parent path "prefs/shape".
                app.Send(PpCommand.SEND_LIST, w => { PpProtocolCodec.WriteString(w, "sub"); PpProtocolCodec.WriteStrings(w, new string[0]); PpProtocolCodec.WriteStrings(w, new[] { "key2" }); PpProtocolCodec.WriteString(w, "prefs/shape"); });
                app.Item("x", "prefs/shape/sub");
                app.Info("key2", "x", PpMergeMode.MERGE_KEY, "prefs/shape/sub/x");
                // The outer item's merge key arrives only after the nested list's nodes, and its
                // mode is still corrected to MERGE_KEY.
                app.Info("name", "shape", PpMergeMode.PLUS_KEY, "prefs/shape");
                app.EndSession();
            }
            XmlDocument doc = new XmlDocument();
            // The session's profile is stored as account_provider.xml.
            doc.Load(m_fixture.ProfilePath("rulesuser01_" + provider + ".xml"));
            XmlNode item = doc.SelectSingleNode("//item[@id='color']");
            Assert.Single(doc.SelectNodes("//item[@id='color']"));
            Assert.Equal(((int)PpMergeMode.MERGE_KEY).ToString(), item.SelectSingleNode("info[@id='name']/@mergemode").Value);
            Assert.Equal(((int)Config.DefaultMergeMode).ToString(), item.SelectSingleNode("info[@id='count']/@mergemode").Value);
            Assert.Equal("9", item.SelectSingleNode("info[@id='size']/value").InnerText);
            Assert.Equal(((int)PpMergeMode.MERGE_KEY).ToString(), doc.SelectSingleNode("//item[@id='shape']/info[@id='name']/@mergemode").Value);

            using (AppClient app = new AppClient(m_fixture.Port))
            {
                app.StartSession("rulesuser01", provider, PpProfilingMode.Normal);
                // The parent "nolist" was never declared, so the service drops the connection
                // instead of storing the item.
                app.Item("color", "nolist");
                Assert.True(app.IsClosedByService());
            }
        }

        [Fact]
        public void RemoveSources_DropsTheirValuesAndEmptiedNodes()
        {
            // The color values all come from key 1. Size's name value is shared by keys 1 and 2.
            XmlDocument doc = Doc(ServiceFixture.ProfileXml(new[] { S1, S2 }, 1, "color", "3", "size", "4").Replace("<value src=\"2\">size</value>", "<value src=\"1;2\">size</value>"));
            ProfileSource[] left = XmlTools.RemoveSources(ref doc, new[] { S1 });
            // RemoveSources returns the sources that remain.
            Assert.Equal(S2, left.Single().Guid);
            Assert.Empty(doc.SelectNodes("//item[@id='color']"));
            // Key 2 keeps its number after S1 is gone.
            Assert.Equal("size@2", Values(doc, "size", "name"));
            Assert.Equal(S2.ToString(), doc.SelectSingleNode("/root/sources").InnerText);

            Assert.Empty(XmlTools.RemoveSources(ref doc, new[] { S2 }));
            // Once every source is removed, the profile list has no children left.
            Assert.False(doc.SelectSingleNode("/root/list").HasChildNodes);
        }

        [Fact]
        public void Frames_WithUnknownCommandOrShortPayload_AreRejected()
        {
            PpCommand command;
            int length;
            // Three bytes are too few for a header, which gives false rather than an exception.
            Assert.False(PpProtocolCodec.ReadHeader(new byte[] { 1, 1, 0 }, 0, 3, out command, out length));
            Assert.Throws<PpCommandParserException>(() => PpProtocolCodec.ReadHeader(new byte[] { 1, 200, 0, 0, 0, 0 }, 0, 6, out command, out length));
            Assert.Throws<PpCommandParserException>(() => PpProtocolCodec.ReadHeader(new byte[] { 1, 1, 255, 255, 255, 255 }, 0, 6, out command, out length));
            // The length prefix 4, read little-endian by BinaryReader, promises four bytes, but
            // only one follows.
            Assert.Throws<PpCommandParserException>(() => new Command(PpCommand.SEND_ITEM, new byte[] { 4, 0, 0, 0, (byte)'a' }));
            // For this command, the Command constructor rejects an empty payload.
            Assert.Throws<PpCommandParserException>(() => new Command(PpCommand.CANCEL_PROFILING_SESSION, new byte[0]));
        }
    }
}
