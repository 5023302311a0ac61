/*
 * Runs the converter on the example data in a Workspace and checks the names and contents of the
 * claim files, the process log and the error log that each run leaves. Every test builds its
 * arguments with Example, so all of them read the same two data files.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using Xunit;

namespace CCCSV2XML.Tests
{
    /// <summary>The claim files and the logs, written from the example data.</summary>
    public class ClaimXmlTests
    {
        /// <summary>
        /// Fixed directories first, then the caller's options, then -f naming both data files, each
        /// with one line to skip.
        /// </summary>
        static string[] Example(params string[] options)
        {
            return new[] { "-O", "out", "-u", "HcCC2XM_UserFiles", "-d", "HcCC2XM_UserDefs" }.Concat(options)
                .Concat(new[] { "-f", "examinees.csv=1", "claims.csv=1" }).ToArray();
        }

        [Fact]
        public void EachExamineeGetsAClaimFileWithTheValuesOfBothFiles()
        {
            using (Workspace ws = new Workspace())
            {
                // -i supplies the organisation number where an examinee has none, and -r 4 gives
                // the 04 in each file name and the kubun value.
                string output = ws.Run(Example("-i", "1310000002", "-r", "4"));
                // Three records give three files; the one error is 0000000003's, which has no line
                // in claims.csv.
                Assert.Contains("終了: 出力ファイル総数 = 3 （うちエラーのある出力ファイ数 = 1）", output);

                string today = DateTime.Today.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
                // Assert.Equal on the array needs exactly these names in this order; examinee
                // 0000000002 takes 1310000002 from -i, while the other two carry 1310000001.
                Assert.Equal(new[] {
                    "c1310000001" + today + "04_0000000001_06130012.xml",
                    "c1310000001" + today + "04_0000000003_06130012.xml",
                    "c1310000002" + today + "04_0000000002_39131015.xml" }, ws.FileNames("out/HcCC"));
                string xml = ws.Read("out/HcCC/c1310000001" + today + "04_0000000001_06130012.xml");
                Assert.Contains("kubun=\"4\"", xml);
                Assert.Contains("name=\"山田 太郎\"", xml);
                Assert.Contains("claimAmount=\"8650\"", xml);
                // Both 追加健診 pairs appear in the order they were added, as copies placed before the
                // removed template element; the literal newlines and indentation depend on how the
                // document is saved.
                Assert.Contains("<otherCheckup unitPrice=\"1200\" code=\"A01\" />\n    <otherCheckup unitPrice=\"800\" code=\"A02\" />\n  </unitPrice>", xml);

                string processLog = ws.ReadOnly("out", "CC_PLog_*.txt");
                Assert.Contains("0000000001,変換成功,ERROR数=0", processLog);
                Assert.Contains("0000000002,変換成功,ERROR数=0", processLog);
                Assert.DoesNotContain("定義されていない", ws.ReadOnly("out/Log", "CC_EWLog_*.txt"));
            }
        }

        [Fact]
        public void TheOutputLevelDecidesWhichFilesAreWritten()
        {
            using (Workspace ws = new Workspace())
            {
                // 0000000003 has no line in claims.csv, so no 請求金額.
                string output = ws.Run(Example("-i", "1310000002", "-v", "1"));
                Assert.Contains("出力ファイル総数 = 3 （うちエラーのある出力ファイ数 = 1）", output);
                Assert.Contains("0000000003,決済データの作成処理でエラーが発生したが保存した,ERROR数=1", ws.ReadOnly("out", "CC_PLog_*.txt"));
                Assert.Contains("0000000003,000003,E,!エラー: 請求金額が空である。", ws.ReadOnly("out/Log", "CC_EWLog_*.txt"));

                ws.Run(Example("-i", "1310000002", "-v", "2"));
                Assert.Equal(2, ws.FileNames("out/HcCC").Length);
                Assert.DoesNotContain(ws.FileNames("out/HcCC"), name => name.Contains("_0000000003_"));
                Assert.Contains("0000000003,決済データの作成処理でエラーが発生し保存されなかった,ERROR数=1", ws.ReadOnly("out", "CC_PLog_*.txt"));

                // -v 3 writes no claim file, yet the process log and the error log are still
                // written.
                ws.Run(Example("-i", "1310000002", "-v", "3"));
                Assert.Empty(ws.FileNames("out/HcCC"));
                Assert.Contains("0000000001,変換成功", ws.ReadOnly("out", "CC_PLog_*.txt"));
                Assert.Contains("請求金額が空である", ws.ReadOnly("out/Log", "CC_EWLog_*.txt"));
            }
        }

        [Fact]
        public void AnExamineeWithoutAnyOrganisationNumberIsAnError()
        {
            using (Workspace ws = new Workspace())
            {
                // Without -i, examinee 0000000002 has no organisation number anywhere, so two
                // error lines are logged under its keys.
                ws.Run(Example());
                string errorLog = ws.ReadOnly("out/Log", "CC_EWLog_*.txt");
                Assert.Contains("0000000002,000002,E,!エラー: 健診機関番号がCSVファイルにも機関初期値情報にも定義されていない。", errorLog);
                Assert.Contains("0000000002,000002,E,!エラー: 健診機関番号が空である。", errorLog);
            }
        }

        [Fact]
        public void AColumnThatTheDefinitionLacksIsLogged()
        {
            using (Workspace ws = new Workspace())
            {
                // Renaming the column in the definition leaves the template's 受診者住所 without a CSV
                // column, and that is logged under the first record's keys.
                ws.Write("HcCC2XM_UserDefs/HcCC2XDTBL.csv", ws.Read("HcCC2XM_UserDefs/HcCC2XDTBL.csv").Replace(",受診者住所,", ",住所,"));
                ws.Run(Example("-i", "1310000002"));
                Assert.Contains("0000000001,000001,E,！エラー'受診者住所' がCSVファイルに定義されていない。", ws.ReadOnly("out/Log", "CC_EWLog_*.txt"));
            }
        }
    }
}
