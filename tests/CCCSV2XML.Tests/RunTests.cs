/*
 * Runs the program with various options and checks the console output, what the output directories
 * hold afterwards, and in mode 2 the dialog that reports the result. Option errors must be
 * reported after エラー終了。, and a directory option left out falls back to a default folder of the
 * current directory. The dialog test drives the display through xdotool processes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace CCCSV2XML.Tests
{
    /// <summary>The options, the directories and the ways a run finishes.</summary>
    public class RunTests
    {
        /// <summary>
        /// The two example data files, each skipping one line, with every other option left at its
        /// default.
        /// </summary>
        static readonly string[] ExampleFiles = { "-f", "examinees.csv=1", "claims.csv=1" };

        [Fact]
        public void HelpAlonePrintsTheUsage()
        {
            using (Workspace ws = new Workspace())
            {
                string output = ws.Run("-h");
                Assert.Contains("使用方法 V3.0 R20180318", output);
                Assert.Contains(" -u データディレクトリ(必須)", output);
            }
        }

        [Theory]
        [InlineData("-i 123", "-i 健診機関番号は10桁数字でなければなりません。")]
        [InlineData("-r 7", "-r ファイル種別コード7が不正です")]
        [InlineData("-u nowhere", "-u 指定したディレクトリは存在していません")]
        [InlineData("-u HcCC2XM_UserFiles -f absent.csv", "absent.csv" + "が存在しません")]
        public void AWrongOptionIsReportedAfterTheErrorEnd(string options, string message)
        {
            using (Workspace ws = new Workspace())
            {
                // Options split at single spaces, so no case can hold an option value with a
                // space; the example files always follow.
                string output = ws.Run(options.Split(' ').Concat(ExampleFiles).ToArray());
                // Matches takes a regex, so .* allows any text between エラー終了。 and the message.
                Assert.Matches("エラー終了。.*" + message, output);
            }
        }

        [Fact]
        public void AFileCountOtherThanTheDefinitionsIsReportedAndNothingIsWritten()
        {
            using (Workspace ws = new Workspace())
            {
                // One file against the definition's two is refused before any conversion, so the
                // default HcCC folder stays empty.
                string output = ws.Run("-f", "examinees.csv=1");
                Assert.Contains("エラー:ＣＳＶ変換定義ファイルで定義したデータファイル数と、コマンドパラメータで与えられたファイル数とが一致しません。", output);
                Assert.Empty(ws.FileNames("HcCC2XM_UserOutput/HcCC"));
            }
        }

        [Fact]
        public void WithoutDirectoryOptionsTheDefaultFoldersOfTheCurrentDirectoryAreUsed()
        {
            using (Workspace ws = new Workspace())
            {
                string output = ws.Run(ExampleFiles);
                // Without -i two records have errors, 0000000002 with no organisation number and
                // 0000000003 with no 請求金額, and the default output level still writes all three
                // files.
                Assert.Contains("終了: 出力ファイル総数 = 3 （うちエラーのある出力ファイ数 = 2）", output);
                Assert.Equal(3, ws.FileNames("HcCC2XM_UserOutput/HcCC").Length);
            }
        }

        [Fact]
        public void UpperOptionORemakesTheOutputDirectory()
        {
            using (Workspace ws = new Workspace())
            {
                // A planted file shows that -O deletes what the output directory held before.
                ws.Write("out/stale.txt", "old");
                ws.Run(new[] { "-O", "out" }.Concat(ExampleFiles).ToArray());
                Assert.False(File.Exists(ws.PathOf("out/stale.txt")));
                Assert.Equal(3, ws.FileNames("out/HcCC").Length);
            }
        }

        [Fact]
        public void OptionAKeepsTheWorkDirectoryThatARunOtherwiseRemoves()
        {
            using (Workspace ws = new Workspace())
            {
                // Both runs use the same data, so the only difference is -a: the kept run leaves
                // exactly one .mdb, and the other leaves only HcCC and Log.
                ws.Run(new[] { "-O", "kept", "-a" }.Concat(ExampleFiles).ToArray());
                ws.Run(new[] { "-O", "removed" }.Concat(ExampleFiles).ToArray());
                Assert.Single(Directory.GetFiles(ws.PathOf("kept"), "*.mdb", SearchOption.AllDirectories));
                Assert.Equal(new[] { "HcCC", "Log" }, Directory.GetDirectories(ws.PathOf("removed")).Select(Path.GetFileName).OrderBy(n => n));
            }
        }

        [Fact]
        public void ASystemDirectoryWithoutTheTemplateIsReported()
        {
            using (Workspace ws = new Workspace())
            {
                // An empty system directory has no template, which makes the file total -1.
                Directory.CreateDirectory(ws.PathOf("system"));
                string output = ws.Run(new[] { "-e", "system" }.Concat(ExampleFiles).ToArray());
                Assert.Matches("終了: 出力ファイル総数 = -1 .*テンプレートの準備でエラー", output);
            }
        }

        [Fact]
        public void ModeTwoShowsTheResultInADialog()
        {
            using (Workspace ws = new Workspace())
            {
                // In mode 2 the result appears as the dialog title instead of on the console; the
                // second run shows an error end reports 0 files in that title.
                Assert.Equal("終了", PressOkOnTheDialog(ws, out string output, new[] { "-m", "2" }.Concat(ExampleFiles).ToArray()));
                Assert.DoesNotContain("出力ファイル総数", output);
                Assert.Equal(3, ws.FileNames("HcCC2XM_UserOutput/HcCC").Length);

                Assert.Equal("エラー終了。出力ファイル総数 = 0 （うちエラーのある出力ファイ数 = 0）",
                    PressOkOnTheDialog(ws, out output, new[] { "-m", "2", "-u", "nowhere" }.Concat(ExampleFiles).ToArray()));
            }
        }

        /// <summary>Waits for the run's dialog, presses its OK and returns the dialog's title.</summary>
        static string PressOkOnTheDialog(Workspace ws, out string output, params string[] args)
        {
            using (Process process = ws.Start(args))
            {
                string[] titles = new string[0];
                // Polls every 500 ms, up to 120 times or about 60 seconds, until a visible window
                // named OK appears.
                for (int i = 0; i < 120 && !titles.Contains("OK"); i++)
                {
                    Thread.Sleep(500);
                    titles = Xdotool("search --onlyvisible --name .").Split('\n').Where(id => id != "")
                        .Select(id => Xdotool("getwindowname " + id).TrimEnd('\n')).ToArray();
                }
                // Return is pressed even when the loop timed out, and the assertions below then
                // fail.
                Xdotool("key Return");
                // Standard output is read to its end before waiting, as the process finishes only
                // after the dialog closes.
                output = process.StandardOutput.ReadToEnd();
                Assert.True(process.WaitForExit(30000));
                // Single requires exactly one visible named window besides OK, and its name is
                // taken as the dialog title.
                return titles.Single(t => t != "OK");
            }
        }

        static string Xdotool(string arguments)
        {
            // UseShellExecute has to be false for standard output to be redirected.
            using (Process xdotool = Process.Start(new ProcessStartInfo("xdotool", arguments) { UseShellExecute = false, RedirectStandardOutput = true }))
            {
                string output = xdotool.StandardOutput.ReadToEnd();
                xdotool.WaitForExit();
                return output;
            }
        }
    }
}
