/*
 * Converts a set of CSV files into XML output, driven by a conversion definition table. Main first
 * parses command-line options and resolves four directories: system definitions, user input, user
 * definitions and output. It creates the output tree with its HcCC and Log subfolders and checks
 * that every named file exists. When the number of files given with -f equals the count in the
 * loaded definition table, an MDBTable built from those files goes to CCCsv2XmlHandler, which
 * writes the output and an error log. Any failure becomes an exception that is reported at the
 * end, and the finally block clears the MDBTable unless -a was given.
 */
using System;
using System.IO;
using System.Windows.Forms;
using generateHcCC;

namespace CCCSV2XML
{
    /// <summary>
    /// Holds only the entry point; all run state lives in Main's local variables.
    /// </summary>
    class CCCSV2XML
    {
        /// <summary>
        /// Each option value is validated as it is read, so a bad value stops the run before any
        /// output directory is created. Options may come in any order, and a repeated option
        /// overwrites the earlier value.
        /// </summary>
        static void Main(string[] args)
        {

            // Output mode from -v; it is mapped later to a CDAErrorLevelManager level, and "1" is
            // kept when -v is absent.
            String ModeSet = "1";
            // These default names are relative: later the system folder is combined with the
            // executable's startup path and the other three with the current directory, unless an
            // option supplied a path.
            String SystemArrangeInstructorFilesDir ="HcCC2XM_SystemFiles"; // arg -e でセットされる
            String UserInputCSVFilesDir = "HcCC2XM_UserFiles";             // arg -u でセットされる
            String UserOutputXMLFilesDir = "HcCC2XM_UserOutput";           // arg -o でセットされる
            String UserArrangeInstructorFilesDir = "HcCC2XM_UserDefs";     // arg -d でセットされる

            // Subfolders made under the output directory; the error log file is written into
            // SubDirLog.
            String SubDirCC = "HcCC";
            String SubDirLog = "Log";

            String arg_configXDTFile = "HcCC2XDTBL.csv";              // 固定ファイル名から arg -c で来たときはここをセットして変える

            String arg_organization_id = "";                          // arg -i で最終セット
            String arg_user_define_dir = "";                          // arg -d
            String arg_user_input_dir = "";                           // arg -u
            String arg_system_define_dir = "";                        // arg -e
            String arg_user_output_dir = "";                          // arg -o
            // Capped at 10 by the -f parser, and it must equal the definition table's file count
            // or no conversion happens.
            int nFN = 0;                                              // 処理対象のファイル個数
            int max_lines = 1000;
            // It also decides whether the closing report and error messages go to the console or
            // to a message box.
            int executemode = 1;                                      // 1=console 2=windows
            // Type code from -r, passed to ConvertCSV2XMLs; only 1, 2, 3, 4, 5 and 9 pass
            // validation.
            String typecode = "1";
            // Parallel arrays indexed 0 to nFN-1: each -f file name and the number of leading
            // lines to skip in it, taken from an argument such as data.csv=2.
            String[] tarFilenames           = new String[10];
            int[] skipLinesAtTarFilenames  = new int[10];  /* 0 */
            String RecentMessage = "";
            // Both counts appear in the success report and in the error report; they stay 0 when
            // the run fails before conversion.
            int     recentOutfileNum = 0;
            int     recentErrorOutfileNum = 0;
            MDBTable mMDBTable = null;                      // Finally で消すためにここに保管する。
            bool cleanworkdir = true;                   // 最終的に作業用ディレクトリを消去する
            WNetUse wNetUse = new WNetUse();
            // If the current directory begins with a drive letter and a colon, Windows is asked
            // which UNC path that drive maps to. A drive that is not mapped yields an empty
            // string.
            String nowDirectory = Directory.GetCurrentDirectory();
            String nowNetDirectory = "";
            if ('A' <= nowDirectory[0] && nowDirectory[0] <= 'Z' || 'a' <= nowDirectory[0] && nowDirectory[0] <= 'z')
            {
                if (nowDirectory[1] == ':')
                {
                    // ネットワークパスを取得する
                    nowNetDirectory = wNetUse.GetNetPathFromLocalDevice(nowDirectory.Substring(0, 2));
                }
            }
            // Only a UNC result, one starting with two backslashes, triggers a connect attempt
            // with default credentials. The returned Win32 code, 0 included, is turned into
            // readable text and printed, and the run continues whatever the outcome.
            if (nowNetDirectory.Length > 0 && nowNetDirectory[0] == '\\' && nowNetDirectory[1] == '\\')
            {
                int win32res = wNetUse.Connect(nowNetDirectory);
                RecentMessage = new System.ComponentModel.Win32Exception(win32res).Message;
                System.Console.WriteLine(nowNetDirectory + "へデフォルトユーザ・パスワードで接続実施：" + RecentMessage);
                // Cleared so the connect result does not leak into the final report, which appends
                // RecentMessage.
                RecentMessage = "";
            }

            try
            {

                #region オプション引数解析

                // A value-taking option reads args[i + 1] without advancing i, so on the next pass
                // that value is itself compared with every option name.
                for (int i = 0; i < args.Length; i++)
                {
                    if (args[i] == "-i")
                    {
                        if (i + 1 < args.Length)
                        {
                            arg_organization_id = args[i + 1];

                            // Both tests must pass: exactly 10 characters, all of them ASCII
                            // digits, e.g. 0123456789.
                            if (arg_organization_id.Length != 10)
                            {
                                throw new Exception("-i 健診機関番号は10桁数字でなければなりません。");
                            }

                            System.Text.RegularExpressions.Regex r1 = new System.Text.RegularExpressions.Regex("^[0-9]{10}$");
                            if (!r1.IsMatch(arg_organization_id))
                            {
                                throw new Exception("-i 健診機関番号は10桁数字でなければなりません。");
                            }
                        }
                        else
                        {
                            throw new Exception("-i のあとに値がありません");
                        }
                    }
                    if (args[i] == "-r")
                    {
                        if (i + 1 < args.Length)
                        {
                            typecode = args[i + 1];
                            if (typecode != "1" && typecode != "2" && typecode != "3" && typecode != "4" && typecode != "5" && typecode != "9" )
                            {
                                throw new Exception("-r ファイル種別コード" + typecode + "が不正です（1:特定健診 (2:保健指導) 4:他健診分）");
                            }
                        }
                        else
                        {
                            throw new Exception("-r のあとに値がありません");
                        }
                    }
                    if (args[i] == "-v")
                    {
                        if (i + 1 < args.Length)
                        {
                            ModeSet = args[i + 1];
                            // Any other value, including an empty string, ends the run.
                            if (ModeSet != "1" && ModeSet != "2" && ModeSet != "3")
                            {
                                throw new Exception("-v 出力モードは 1(常に出力＝初期値） 2（エラーのないファイルだけ出力） 3（一切出力しないでレポートだけ作成） のどれかです。与えらえたモードは不正です");
                            }
                        }
                        else
                        {
                            throw new Exception("-v のあとに値がありません");
                        }
                    }
                    if (args[i] == "-u")
                    {
                        if (i + 1 < args.Length)
                        {
                            arg_user_input_dir = args[i + 1];

                            // DirectoryExists turns exceptions into false, so a malformed path is
                            // reported as a missing directory.
                            if (!wNetUse.DirectoryExists(arg_user_input_dir))
                            {
                                throw new Exception("-u 指定したディレクトリは存在していません");
                            }
                        }
                        else
                        {
                            throw new Exception("-u のあとに値がありません");
                        }
                    }
                    if (args[i] == "-d")
                    {
                        if (i + 1 < args.Length)
                        {
                            arg_user_define_dir = args[i + 1];

                            if (!wNetUse.DirectoryExists(arg_user_define_dir))
                            {
                                throw new Exception("-d 指定したディレクトリは存在していません");
                            }
                        }
                        else
                        {
                            throw new Exception("-d のあとに値がありません");
                        }
                    }
                    if (args[i] == "-c")
                    {
                        if (i + 1 < args.Length)
                        {
                            // A file name is expected here, not a path. After parsing it is
                            // combined with the user definition directory and checked for
                            // existence.
                            arg_configXDTFile = args[i + 1];
                        }
                        else
                        {
                            throw new Exception("-c のあとに値がありません");
                        }
                    }
                    if (args[i] == "-e")
                    {
                        if (i + 1 < args.Length)
                        {
                            arg_system_define_dir = args[i + 1];

                            if (!wNetUse.DirectoryExists(arg_system_define_dir))
                            {
                                throw new Exception("-e 指定したディレクトリは存在していません");
                            }
                        }
                        else
                        {
                            throw new Exception("-e のあとに値がありません");
                        }
                    }
                    if (args[i] == "-o")
                    {
                        if (i + 1 < args.Length)
                        {
                            arg_user_output_dir = args[i + 1];

                            if (!wNetUse.DirectoryExists(arg_user_output_dir))
                            {
                                throw new Exception("-o 指定したディレクトリは存在していません");
                            }
                        }
                        else
                        {
                            throw new Exception("-o のあとに値がありません");
                        }
                    }
                    // -O shares arg_user_output_dir with -o. During parsing it deletes any
                    // existing directory with all its contents and recreates the directory empty.
                    if (args[i] == "-O")
                    {
                        if (i + 1 < args.Length)
                        {
                            arg_user_output_dir = args[i + 1];

                            if (wNetUse.DirectoryExists(arg_user_output_dir))
                            {
                                Directory.Delete(arg_user_output_dir, true);
                            }
                            Directory.CreateDirectory(arg_user_output_dir);
                        }
                        else
                        {
                            throw new Exception("-O のあとに値がありません");
                        }
                    }
                    if (args[i] == "-m")
                    {
                        if (i + 1 < args.Length)
                        {
                            // A non-numeric value makes int.Parse throw, and the outer catch
                            // reports it using the mode set so far.
                            executemode = int.Parse(args[i + 1]);

                            if (executemode != 1 && executemode != 2)
                            {
                                throw new Exception("-m 実行モード指定が１でも２でもありません");
                            }
                        }
                        else
                        {
                            throw new Exception("-m のあとに値がありません");
                        }
                    }
                    if (args[i] == "-k")
                    {
                        if (i + 1 < args.Length)
                        {
                            max_lines = int.Parse(args[i + 1]);

                            // Zero is accepted; only negative counts are refused.
                            if (max_lines < 0 )
                            {
                                throw new Exception("-k 仕分け件数指定が負数です");
                            }
                        }
                        else
                        {
                            throw new Exception("-k のあとに値がありません");
                        }
                    }
                    if (args[i] == "-a")
                    {
                        // With cleanworkdir false, the finally block no longer calls
                        // mMDBTable.Clear(), so the working data stays on disk.
                        cleanworkdir = false;
                    }
                    // This checks args[0], not args[i], so the usage text is printed on every pass
                    // of the loop while the single argument is -h. With one argument that means
                    // exactly once, and the run then ends.
                    if (args[0] == "-h" && args.Length == 1 && executemode == 1)
                    {
                        Console.WriteLine("使用方法 V3.0 R20180318 2018年度改訂対応版");
                        Console.WriteLine(" -a これだけ単独で指定された場合に作業ディレクトリを終了時に消去しない");
                        Console.WriteLine(" -c 変換定義テーブルファイル名");
                        Console.WriteLine(" -d ユーザ定義テーブルディレクトリ");
                        Console.WriteLine(" -e システム定義ディレクトリ");
                        Console.WriteLine(" -f CSVファイル名リスト(１個以上必須)");
                        Console.WriteLine(" -h これだけ単独で指定された場合に引数の説明を表示");
                        Console.WriteLine(" -i 健診機関番号");
                        Console.WriteLine(" -m モード（1=コンソールから起動(省略時１) 2=Windows環境から呼び出される）");
                        Console.WriteLine(" -o 既存出力ディレクトリ");
                        Console.WriteLine(" -O 出力ディレクトリ自動作成（あれば削除して作成）");
                        Console.WriteLine(" -r 生成するファイル名中の種別コードを指定したコード１桁に変更する（1:特定健診、4:その他の健診分)");
                        Console.WriteLine(" -u データディレクトリ(必須)");
                        Console.WriteLine(" -v モード 1(常に出力＝初期値） 2（エラーのないファイルだけ出力） 3（一切出力しないでレポートだけ作成）");
                        return;
                    }
                    // Takes every following argument up to the next one starting with '-'. For "-f
                    // a.csv b.csv=1 -u dir", tarFilenames gets a.csv and b.csv with skip counts 0
                    // and 1, and nFN becomes 2.
                    if (args[i] == "-f")
                    {
                        for (int j = i + 1; j < args.Length; j++)
                        {
                            if (args[j][0] == '-') break;

                            if (nFN < 10)
                            {
                                // Only a single '=' sets a skip count. Without one the count stays
                                // 0, and with two or more the name is the text before the first
                                // '=' and the count stays 0.
                                string[] sa = args[j].Split('=');
                                tarFilenames[nFN] = sa[0];
                                skipLinesAtTarFilenames[nFN] = 0;
                                if (sa.Length == 2)
                                {
                                    int skipLines;
                                    if (int.TryParse(sa[1], out skipLines))
                                    {
                                        skipLinesAtTarFilenames[nFN] = skipLines;
                                    }
                                    else
                                    {
                                        throw new Exception("-f で指定しているファイル " + sa[0] + " の直後のスキップ行数指定が不正です");
                                    }
                                }
                                nFN++;
                            }
                            else
                            {
                                // Reached on the eleventh name, since the arrays hold 10 entries.
                                throw new Exception("-f で指定しているファイル数が９個を超えています");
                            }
                        }
                    }
                }

                #endregion

                // At least one input file is required.
                if (nFN == 0)
                {
                    throw new Exception("-f で変換元ファイルを指定していません");
                }

                // エラーログディレクトリの確保
                if (arg_user_output_dir == "") UserOutputXMLFilesDir = Path.Combine(Directory.GetCurrentDirectory(), UserOutputXMLFilesDir);
                else UserOutputXMLFilesDir = arg_user_output_dir;

                // The output directory and its HcCC and Log subfolders are created before the
                // system definition folder is checked, so they exist even when the run stops
                // there.
                if (!wNetUse.DirectoryExists(UserOutputXMLFilesDir)) Directory.CreateDirectory(UserOutputXMLFilesDir);
                if (!wNetUse.DirectoryExists(Path.Combine(UserOutputXMLFilesDir, SubDirCC))) Directory.CreateDirectory(Path.Combine(UserOutputXMLFilesDir, SubDirCC));
                if (!wNetUse.DirectoryExists(Path.Combine(UserOutputXMLFilesDir, SubDirLog))) Directory.CreateDirectory(Path.Combine(UserOutputXMLFilesDir, SubDirLog));

                // System definitions default to a folder next to the executable, not the current
                // directory. A missing folder ends the run.
                if (arg_system_define_dir == "") SystemArrangeInstructorFilesDir = Path.Combine(Application.StartupPath, SystemArrangeInstructorFilesDir);
                else SystemArrangeInstructorFilesDir = arg_system_define_dir;
                if (!wNetUse.DirectoryExists(SystemArrangeInstructorFilesDir))
                {
                    throw new Exception("システム定義情報が存在すべき" + SystemArrangeInstructorFilesDir + " ディレクトリが存在しません.");
                }

                // The input and user definition directories are not checked themselves; the file
                // checks below fail instead if they are wrong.
                if (arg_user_input_dir == "") UserInputCSVFilesDir = Path.Combine(Directory.GetCurrentDirectory(), UserInputCSVFilesDir);
                else UserInputCSVFilesDir = arg_user_input_dir;
                if (arg_user_define_dir == "") UserArrangeInstructorFilesDir = Path.Combine(Directory.GetCurrentDirectory(), UserArrangeInstructorFilesDir);
                else UserArrangeInstructorFilesDir = arg_user_define_dir;

                // Every -f name must exist inside the input directory; the first missing one ends
                // the run.
                for (int j = 0; j < nFN; j++)
                {
                    if (!File.Exists(Path.Combine(UserInputCSVFilesDir, tarFilenames[j])))
                    {
                        throw new Exception("-f で指定した" + Path.Combine(UserInputCSVFilesDir, tarFilenames[j]) + "が存在しません");
                    }
                }
                // The conversion definition file must be inside the user definition directory.
                if (!File.Exists(Path.Combine(UserArrangeInstructorFilesDir, arg_configXDTFile)))
                {
                    throw new Exception("-v で指定した" + Path.Combine(UserArrangeInstructorFilesDir, arg_configXDTFile) + "が存在しません");
                }

                Csv2xmlDefTable myCsv2xmlDefTable;
                // Load errors are rethrown with a prefix, so the message shows which stage failed.
                try
                {
                    myCsv2xmlDefTable = new Csv2xmlDefTable();

                    myCsv2xmlDefTable.Load(Path.Combine(UserArrangeInstructorFilesDir, arg_configXDTFile));
                }
                catch (Exception e)
                {
                    throw new Exception("変換定義情報ファイルのロード時エラー:" + e.Message);
                }

                // On a count mismatch nothing is converted and only a message is shown. No
                // exception is raised, so the finally block has no MDBTable to clear.
                if (nFN == myCsv2xmlDefTable.GetNumberFiles())
                {
                    // Assigned before LoadAllCSVFile runs, so the finally block can clear it even
                    // if loading fails.
                    mMDBTable = new MDBTable(UserOutputXMLFilesDir, myCsv2xmlDefTable, UserInputCSVFilesDir, tarFilenames, skipLinesAtTarFilenames);

                    try
                    {
                        try
                        {
                            mMDBTable.LoadAllCSVFile();
                        }
                        catch (Exception e)
                        {
                            throw new Exception("MDBTable.LoadAllCSVFile()でエラー：" + e.Message);
                        }

                        // Mode 1 keeps errors, warnings and notices; mode 2 keeps errors and
                        // warnings; mode 3 keeps errors only.
                        CDAErrorLevelManager.OutputLevel level = CDAErrorLevelManager.OutputLevel.L_ERR_AND_WARN_AND_NOTICE;
                        if (ModeSet == "1") level = CDAErrorLevelManager.OutputLevel.L_ERR_AND_WARN_AND_NOTICE;
                        if (ModeSet == "2") level = CDAErrorLevelManager.OutputLevel.L_ERR_AND_WARN;
                        if (ModeSet == "3") level = CDAErrorLevelManager.OutputLevel.L_ERR;

                        CCCsv2XmlHandler allfileconvert;

                        try
                        {
                            allfileconvert = new CCCsv2XmlHandler(SystemArrangeInstructorFilesDir, UserOutputXMLFilesDir, UserArrangeInstructorFilesDir, myCsv2xmlDefTable, level);
                            // Without -i, the empty string is passed as the default organization
                            // number.
                            allfileconvert.SetDefaultOrgInfo(arg_organization_id);
                        }
                        catch (Exception e)
                        {
                            throw new Exception("new Csv2XmlHandler(..)でエラー：" + e.Message);
                        }

                        // The error log must be opened before conversion. Its name is built from
                        // the MDB file name, e.g. X gives Log\CC_EWLog_X.txt, and the process log
                        // gets CC_PLog_X.txt.
                        ErrorLogHandler.Open(Path.Combine(UserOutputXMLFilesDir, SubDirLog, "CC_EWLog_" + mMDBTable.GetMDBFilename() + ".txt"));
                        allfileconvert.SetLog("CC_PLog_" + mMDBTable.GetMDBFilename() + ".txt");

                        try
                        {
                            // The counter is reset first so that GetErrorCounter reports only this
                            // conversion. ConvertCSV2XMLs returns the number of output files.
                            allfileconvert.ClearErrorCounter();
                            recentOutfileNum = allfileconvert.ConvertCSV2XMLs(mMDBTable, typecode);
                            recentErrorOutfileNum = allfileconvert.GetErrorCounter();
                            RecentMessage = allfileconvert.GetErrorMessage();
                        }
                        catch (Exception e)
                        {
                            throw new Exception("Csv2XmlHandler.ConvertCSV2XMLs(..)でエラー：" + e.Message);
                        }
                    }
                    catch (Exception e)
                    {
                        throw e;
                    }
                    // The conversion succeeded, so the totals and handler message are shown in the
                    // form chosen by -m.
                    if (executemode == 1)
                    {
                        Console.WriteLine("終了: 出力ファイル総数 = " + recentOutfileNum.ToString() + " （うちエラーのある出力ファイ数 = " + recentErrorOutfileNum.ToString() + "）" + RecentMessage);
                    }
                    else if (executemode == 2)
                    {
                        MessageBox.Show("終了: 出力ファイル総数 = " + recentOutfileNum.ToString() + " （うちエラーのある出力ファイ数 = " + recentErrorOutfileNum.ToString() + "）" + RecentMessage, "終了", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                }
                else if (executemode == 1)
                {
                    Console.WriteLine("エラー:ＣＳＶ変換定義ファイルで定義したデータファイル数と、コマンドパラメータで与えられたファイル数とが一致しません。");
                }
                else if (executemode == 2)
                {
                    MessageBox.Show("エラー:ＣＳＶ変換定義ファイルで定義したデータファイル数と、コマンドパラメータで与えられたファイル数とが一致しません。", "終了", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }

            catch (Exception e)
            {
                // Catches argument, file and conversion errors alike. In mode 2 the exception
                // message is the box text and the counts go in its title.
                if (executemode == 1)
                {
                    Console.WriteLine("エラー終了。出力ファイル総数 = " + recentOutfileNum.ToString() + " （うちエラーのある出力ファイ数 = " + recentErrorOutfileNum.ToString() + "）" + e.Message);
                }
                else if (executemode == 2)
                {
                    MessageBox.Show(e.Message, "エラー終了。出力ファイル総数 = " + recentOutfileNum.ToString() + " （うちエラーのある出力ファイ数 = " + recentErrorOutfileNum.ToString() + "）", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
            finally
            {
                // Runs on success, on error and after the -h return, but clears only if an
                // MDBTable was created and -a was not given.
                if( cleanworkdir ) if (mMDBTable != null) mMDBTable.Clear();
            }
            return;
        }
    }
}
