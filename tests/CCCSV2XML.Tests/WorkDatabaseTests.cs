/*
 * Runs the converter on small CSV inputs and checks how it joins them into XML. Each test writes a
 * definition table (file number, file tag, item name, key number) and its input files into a fresh
 * Workspace, then runs the program from the command line. The tests then check the printed output,
 * or read the per-examinee XML files back through Xml.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace CCCSV2XML.Tests
{
    /// <summary>The definition table and the CSV files, as the work database joins them.</summary>
    public class WorkDatabaseTests
    {
        const string Header = "ファイル番号,ファイルタグ,項目名,キー番号\n";
        /// <summary>
        /// File 1 has four items and file 2 has two, and both tie the first column to key 1.
        /// </summary>
        const string TwoFiles = Header + "1,1,受診券整理番号,1\n1,1,受診者氏名,\n1,1,健診機関番号,\n1,1,受診者保険者番号,\n2,2,受診券整理番号,1\n2,2,請求金額,\n";

        static string Xml(Workspace ws, string key)
        {
            // Picks the one output file whose name holds the key between underscores; Single
            // throws when none or several match.
            return File.ReadAllText(Directory.GetFiles(ws.PathOf("out/HcCC"), "*_" + key + "_*.xml").Single());
        }

        [Fact]
        public void AThirdFileJoinedOnKeyTwoBringsItsValueToTheRightExaminee()
        {
            using (Workspace ws = new Workspace())
            {
                // Files 1 and 2 share key 1 and files 2 and 3 share key 2, so c.csv reaches a.csv
                // only through b.csv.
                ws.Write("defs/HcCC2XDTBL.csv", Header + "1,1,受診券整理番号,1\n1,1,受診者保険者番号,\n1,1,健診機関番号,\n"
                    + "2,2,受診券整理番号,1\n2,2,受診者被保険者番号,2\n3,3,受診者被保険者番号,2\n3,3,請求金額,\n");
                ws.Write("in/a.csv", "A1,06130012,1310000001\nA2,06130012,1310000001\n");
                ws.Write("in/b.csv", "A1,500\nA2,600\n");
                // The lines are in reverse order, so the match must come from values: A1 takes 500
                // from b.csv, and 500 leads to 1111 in c.csv.
                ws.Write("in/c.csv", "600,2222\n500,1111\n");
                ws.Run("-u", "in", "-d", "defs", "-O", "out", "-f", "a.csv", "b.csv", "c.csv");
                Assert.Contains("claimAmount=\"1111\"", Xml(ws, "A1"));
                Assert.Contains("claimAmount=\"2222\"", Xml(ws, "A2"));
            }
        }

        [Fact]
        public void ASingleFileIsReadWithoutAJoin()
        {
            using (Workspace ws = new Workspace())
            {
                ws.Write("defs/HcCC2XDTBL.csv", Header + "1,1,受診券整理番号,1\n1,1,健診機関番号,\n1,1,受診者保険者番号,\n1,1,請求金額,\n");
                // The rows are out of order, and each row yields its own file.
                ws.Write("in/a.csv", "A2,1310000001,06130012,8000\nA1,1310000001,06130012,9000\n");
                Assert.Contains("終了: 出力ファイル総数 = 2 ", ws.Run("-u", "in", "-d", "defs", "-O", "out", "-f", "a.csv"));
                Assert.Contains("claimAmount=\"9000\"", Xml(ws, "A1"));
            }
        }

        [Fact]
        public void SkippedLinesAreNotReadAndAQuotedFieldArrivesWhole()
        {
            using (Workspace ws = new Workspace())
            {
                ws.Write("defs/HcCC2XDTBL.csv", TwoFiles);
                ws.Write("in/a.csv", "見出し\n受診券整理番号,受診者氏名,健診機関番号,受診者保険者番号\nA1,\"山田, 太郎\",1310000001,06130012\n");
                ws.Write("in/b.csv", "A1,9000\n");
                // Per the test's name, "=2" names two leading lines of a.csv to skip: a title and
                // a column header.
                ws.Run("-u", "in", "-d", "defs", "-O", "out", "-f", "a.csv=2", "b.csv");
                // Exactly one file means neither skipped line became an examinee.
                Assert.Single(ws.FileNames("out/HcCC"));
                // The quoted name holds a comma, yet it arrives as one value.
                Assert.Contains("name=\"山田, 太郎\"", Xml(ws, "A1"));
            }
        }

        [Fact]
        public void ALineWithTooFewFieldsStopsTheRunNamingItsFile()
        {
            using (Workspace ws = new Workspace())
            {
                ws.Write("defs/HcCC2XDTBL.csv", TwoFiles);
                ws.Write("in/a.csv", "A1,山田 太郎,1310000001,06130012\n");
                // The second line has one field where file 2 defines two.
                ws.Write("in/b.csv", "A1,9000\nA2\n");
                string output = ws.Run("-u", "in", "-d", "defs", "-O", "out", "-f", "a.csv", "b.csv");
                Assert.Matches("エラー終了。.*MDBTable.LoadAllCSVFile\\(\\)でエラー：b.csv の 2 行目", output);
                // The failure leaves no output files behind.
                Assert.Empty(ws.FileNames("out/HcCC"));
            }
        }
    }
}
