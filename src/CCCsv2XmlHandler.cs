/*
 * Converts the rows of an MDB database, read over OLE DB and built from several CSV files, into
 * one XML document per record, filled from a template through HcCDAHandler. The constructor takes
 * file tags, per-file key names, counts and the CSV definition table from Csv2xmlDefTable, and
 * SetDefaultOrgInfo, SetSectionList and SetLog configure the handler before ConvertCSV2XMLs runs.
 * ConvertCSV2XMLs opens a process log, the template and the database, then builds one SELECT that
 * LEFT JOINs the files on their shared keys. For each row it fills the handler's HcPrnDataPack
 * field by field through GetFieldValue, writes the document, and records the outcome in the log
 * and in two counters. GetErrorCounter and GetErrorMessage report afterwards, and the counters
 * keep growing across calls until ClearErrorCounter resets them.
 */
using System;
using System.Xml;
using System.Data;
using System.Data.OleDb;
using System.IO;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using generateHcCC;

namespace CCCSV2XML
{
    /// <summary>
    /// Holds the definition data and run state for one conversion handler; a run reads the
    /// database, fills one data pack per row and writes one file per row.
    /// </summary>
    class CCCsv2XmlHandler
    {
        /// <summary>
        /// Set to log.txt under the user output directory by the constructor; SetLog replaces only
        /// the file name, never the directory.
        /// </summary>
        private string _logFilePath = "";
        private generateHcCC.CDAErrorLevelManager _CDAErrorLevelManager;
        /// <summary>
        /// Always exactly ten entries, filled by SetSectionList.
        /// </summary>
        private CHSectionInfo.SectionType[] _secList = new CHSectionInfo.SectionType[10];

        /// <summary>
        /// Indexed from 1 to _numFiles; each tag serves as a table name in the generated SQL.
        /// </summary>
        private string[] _fileTags;
        /// <summary>
        /// Indexed as [key, file], both from 1; a null entry means that file lacks that key, and
        /// equal non-null entries for the same key mark files to be joined.
        /// </summary>
        private string[,] _fileKey;
        private int _numFiles;
        private int _numKeys;
        /// <summary>
        /// Holds the exception message when ConvertCSV2XMLs returns -1; it is emptied on success
        /// and by ClearErrorCounter.
        /// </summary>
        private string _errorMessage = "";
        private DataTable _csv2xmlDefTbl;
        private string _systemEnvDirectoryPath;
        private string _userOutputDirectoryPath;
        private string _userDefinitionPath;
        private string _defaultOrgNo;
        /// <summary>
        /// Number of extra price/code column pairs read for each record, numbered from 1.
        /// </summary>
        private int _otherKenshinUnitCount;
        private int _otherKenshinCodeCount;
        /// <summary>
        /// Opened at the start of ConvertCSV2XMLs and closed when it ends.
        /// </summary>
        private StreamWriter _procLogStream;
        /// <summary>
        /// Counts every file classed as saved, including files saved with errors.
        /// </summary>
        private int _savedFilesCounter;
        /// <summary>
        /// Counts only files saved although their document reported errors; records that were not
        /// saved are not counted here.
        /// </summary>
        private int _errorFilesCounter;

        /// <summary>
        /// Reads the tags, keys, counts and CSV definition table from defTable once, fixes the
        /// output level used for every write, and zeroes both counters.
        /// </summary>
        public CCCsv2XmlHandler(string systemEnvDir, string userOutputDir, string userDefinitionPath,
            Csv2xmlDefTable defTable,
            CDAErrorLevelManager.OutputLevel eol)
        {
            _fileTags = defTable.GetFileTags();
            _fileKey = defTable.GetFileKey();
            _numFiles = defTable.GetNumberFiles();
            _numKeys = defTable.GetNumberKeys();
            _csv2xmlDefTbl = defTable.GetCSVDefTable();
            _otherKenshinCodeCount = defTable.GetOtherKenshinCodeCount();
            _otherKenshinUnitCount = defTable.GetOtherKenshinUnitCount();
            _systemEnvDirectoryPath = systemEnvDir;
            _userOutputDirectoryPath = userOutputDir;
            _userDefinitionPath = userDefinitionPath;
            _logFilePath = Path.Combine(_userOutputDirectoryPath, "log.txt");
            _CDAErrorLevelManager = new CDAErrorLevelManager();
            _CDAErrorLevelManager.Set(eol);
            _savedFilesCounter = 0;
            _errorFilesCounter = 0;
        }

        /// <summary>
        /// Fallback organisation number, used when a record's 健診機関番号 column is empty or absent.
        /// </summary>
        public void SetDefaultOrgInfo(string s)
        {
            _defaultOrgNo = s;
        }

        /// <summary>
        /// ConvertCSV2XMLs never resets the counters itself, so call this between runs to get
        /// per-run figures.
        /// </summary>
        public void ClearErrorCounter()
        {
            _savedFilesCounter = 0;
            _errorFilesCounter = 0;
            _errorMessage = "";
        }

        /// <summary>
        /// Returns files saved despite errors, not the number of records that failed.
        /// </summary>
        public int GetErrorCounter()
        {
            return _errorFilesCounter;
        }

        public string GetErrorMessage()
        {
            return _errorMessage;
        }

        /// <summary>
        /// Copies the first ten entries, so secList must have at least ten elements or an
        /// IndexOutOfRangeException is thrown.
        /// </summary>
        public void SetSectionList(CHSectionInfo.SectionType[] secList)
        {
            for (int i = 0; i < 10; ++i)
            {
                _secList[i] = secList[i];
            }
        }
        /// <summary>
        /// A DBNull becomes an empty string. Any other value is cast to string, so a non-string
        /// column value throws an InvalidCastException, which GetFieldValue catches.
        /// </summary>
        public string DbNullProc(object obj)
        {
            if (obj == System.DBNull.Value)
            {
                return "";
            }
            return (string)obj;
        }

        /// <summary>
        /// Finds the column ordinal by name on the reader and reads it from objs, so objs must hold
        /// the reader's current row from GetValues. Any exception, whether from an unknown column
        /// or a failed cast, ends in an empty string.
        /// </summary>
        public string GetFieldValue(OleDbDataReader reader, object[] objs, string fieldName)
        {
            try
            {
                int number = reader.GetOrdinal(fieldName);
                return DbNullProc(objs[number]);
            }
            catch
            {
                // A missing 健診機関番号 column is not logged, because the default organisation number
                // can stand in for it; every other missing field is logged at level E.
                if (fieldName != "健診機関番号")
                {
                    generateHcCC.ErrorLogHandler.SetErrorMsg("！エラー'" + fieldName + "' がCSVファイルに定義されていない。");
                    generateHcCC.ErrorLogHandler.SetErrorLevel("E");
                    generateHcCC.ErrorLogHandler.OutLog();
                    return "";
                }
                else
                {
                    return "";
                }
            }
        }

        /// <summary>
        /// Takes effect only for runs started after the call, since ConvertCSV2XMLs opens the log
        /// at its start.
        /// </summary>
        public void SetLog(string filename)
        {
            _logFilePath = Path.Combine(_userOutputDirectoryPath, filename);
        }

        /// <summary>
        /// Returns the cumulative saved-file count, or -1 with the reason kept for GetErrorMessage.
        /// houkokuKubun is applied to every record's pack.
        /// </summary>
        public int ConvertCSV2XMLs(MDBTable mdb, string houkokuKubun)
        {
            generateHcCC.HcCDAHandler cdaHandler = null;
            generateHcCC.HcPrnDataPack hcPrnDataPack;
            OleDbConnection mdbConnection = null;

            int processingNumber;

            try
            {
                // ログファイルオープン
                try
                {
                    // The false argument overwrites any existing log, and Encoding.Default writes
                    // in the system's ANSI code page.
                    _procLogStream = new StreamWriter(_logFilePath, false, System.Text.Encoding.Default);
                }
                catch (Exception ex)
                {
                    throw new Exception("Csv2XmlHadler.ConvertCSV2XMLs() ログファイル作成時エラー：" + ex.Message);
                }

                // MDBTemplate初期化
                try
                {
                    // One handler, loaded from a fixed template file name in the system directory,
                    // is reused for every record.
                    cdaHandler = new HcCDAHandler(Path.Combine(_systemEnvDirectoryPath, "CCV08_template-2018.xml"));

                }
                catch (Exception ex)
                {
                    throw new Exception("Csv2XmlHadler.ConvertCSV2XMLs() テンプレートの準備でエラー：" + ex.Message);
                }

                //MDBファイルをオープン
                try
                {
                    mdbConnection = mdb.OpenMDBTable();

                }
                catch (Exception ex)
                {
                    throw new Exception("Csv2XmlHadler.ConvertCSV2XMLs() MDBファイルのオープン時にエラー：" + ex.Message);
                }

                OleDbCommand objCommand = null;
                OleDbDataReader reader = null;

                try
                {
                    // SQL文を作る
                    StringBuilder sqlBuilder = new StringBuilder();
                    string sqlFrom;
                    object[] values;

                    // For two files tagged "1" and "2", the select list becomes "SELECT
                    // [1].*,[2].*".
                    sqlBuilder.Append("SELECT ");
                    for (int n = 1; n <= _numFiles; ++n)
                    {
                        if (n > 1) sqlBuilder.Append(",");
                        sqlBuilder.Append("[");
                        sqlBuilder.Append(_fileTags[n]);
                        sqlBuilder.Append("].*");
                    }
                    sqlBuilder.Append(" FROM ");
                    // # 各ファイルがどの順番でJOINされていくか確認原稿
                    sqlFrom = "";
                    // joined[k, n] marks file n as already joined on key k; the 10x10 size allows
                    // key and file indexes up to 9.
                    bool[,] joined = new bool[10, 10];
                    for (int n = 1; n <= _numFiles; ++n)
                    {
                        for (int k = 1; k <= _numKeys; ++k)
                        {
                            // キーがnullの場合次に行く
                            if (_fileKey[k, n] == null)
                            {
                                continue;
                            }
                            // 現在注目しているキー値を持つファイルをn以降順に探す
                            for (int m = n + 1; m <= _numFiles; ++m)
                            {
                                if (_fileKey[k, m] == null)
                                {
                                    continue;
                                }
                                if (_fileKey[k, n] != _fileKey[k, m])
                                {
                                    continue;
                                }

                                // ファイルが見つかった場合にJOINしていく
                                // ファイルn & mが既にJOINされていたらもう一度JOINせずに次へいく
                                // n = 1の場合は先頭ファイルなので常にJOINする
                                if ((joined[k, n] || joined[k, m]) && n != 1)
                                {
                                    continue;
                                }
                                // 前回指定したJOINたちをStringBuilerに蓄えながら
                                if (sqlFrom.Length == 0)
                                {
                                    // The first join starts from file n's tag. Each join compares
                                    // columns named KEY{k}_{n}; for example, k=1, n=1, m=2 gives
                                    // "1 LEFT JOIN 2 ON [1].KEY1_1 = [2].KEY1_2".
                                    sqlFrom = _fileTags[n];
                                }
                                else
                                {
                                    // Each further join wraps the existing chain in parentheses,
                                    // e.g. "(1 LEFT JOIN 2 ON ...) LEFT JOIN 3 ON [1].KEY1_1 =
                                    // [3].KEY1_3", the nesting Access SQL expects for more than
                                    // one join.
                                    sqlFrom = "(" + sqlFrom + ")";
                                }
                                // JOIN文を組み込み
                                sqlFrom += (" LEFT JOIN " + _fileTags[m] + " ON [" + _fileTags[n] + "]." + "KEY" + string.Format("{0:d}_{1:d}", k, n) + " = [" + _fileTags[m] + "]." + "KEY" + string.Format("{0:d}_{1:d}", k, m));
                                // n, mの順序性維持

                                // joinが発生したのでフラグを立てる
                                joined[k, n] = true;
                                joined[k, m] = true;

                            }
                        }
                    }
                    // JOINするファイルがない場合(ファイルが1個など)は先頭ファイルだけを読む
                    if (sqlFrom.Length == 0) sqlFrom = _fileTags[1];
                    // 先頭のKEY1_1を昇順に
                    sqlFrom = sqlFrom + " ORDER BY [1].KEY1_1";

                    // The sort names table [1] and column KEY1_1 literally, whatever the first tag
                    // is; with no join at all, only the first file's table is read.
                    sqlBuilder.Append(sqlFrom);
                    objCommand = new OleDbCommand(sqlBuilder.ToString(), mdbConnection);
                    reader = objCommand.ExecuteReader();

                    // The schema table has one row per result column, so values is sized to
                    // receive every column of a row.
                    int nField = reader.GetSchemaTable().Rows.Count;
                    values = new object[nField];

                    CDADocument cdaDocument = null;
                    bool dataPackFailed;
                    bool transformSucceededCompletely;
                    bool saved;
                    // Advances only when a record reaches the output step, so it numbers records,
                    // not files written.
                    processingNumber = 1;

                    while (reader.Read())
                    {

                        //----------------------------------------------------
                        // （注）
                        //  エラー0件もプログレスバーが出ます.
                        //----------------------------------------------------
                        if (processingNumber % 100 == 1)
                        {
                            if (_savedFilesCounter > 0)
                            {
                                System.Console.Write(_savedFilesCounter);
                                System.Console.WriteLine("  件のファイルが保存されました.");
                            }
                            System.Console.Write(processingNumber);
                            System.Console.Write(" 件目のファイルを処理します.   ");

                        }

                        // The flags and pack are reset so that one record's outcome does not leak
                        // into the next.
                        dataPackFailed = false;
                        transformSucceededCompletely = false;
                        saved = false;
                        hcPrnDataPack = null;
                        try
                        {
                            // ---- 決済データ作成 
                            reader.GetValues(values);
                            hcPrnDataPack = cdaHandler.GetPrnDataPack();
                            // A fresh document from the template is created for each record and
                            // made the handler's target before the pack is filled.
                            cdaDocument = new CDADocument(cdaHandler.GetTemplate());
                            cdaHandler.SetTargetDocument(cdaDocument);

                            generateHcCC.ErrorLogHandler.SetErrorKey1(GetFieldValue(reader, values, "KEY1_1"));
                            // The six-digit key pads the number, so 42 becomes "000042".
                            generateHcCC.ErrorLogHandler.SetErrorKey2(processingNumber.ToString("000000"));

                            hcPrnDataPack.SetKubun("1"); //1.今年度分、2.前年度分を１で作成 / 2では構築必要性も含めて判別できない.
                            hcPrnDataPack.SetHoken(
                                GetFieldValue(reader, values, "受診者保険者番号"),
                                GetFieldValue(reader, values, "受診者被保険者記号"),
                                GetFieldValue(reader, values, "受診者被保険者番号"));
                            hcPrnDataPack.SetDemographics(
                                GetFieldValue(reader, values, "受診者郵便番号"),
                                GetFieldValue(reader, values, "受診者住所"),
                                GetFieldValue(reader, values, "受診者氏名"),
                                GetFieldValue(reader, values, "受診者性別"),
                                GetFieldValue(reader, values, "受診者生年月日"));

                            hcPrnDataPack.SetKubun(houkokuKubun);
                            // The CSV value wins, then the default number. If neither is set, an
                            // error is logged but the record still goes on to be written without
                            // organisation info.
                            if (GetFieldValue(reader, values, "健診機関番号") != "")
                            {
                                hcPrnDataPack.SetOrgInfo(
                                                GetFieldValue(reader, values, "健診機関番号"), "", "", "", "");
                            }
                            else if (_defaultOrgNo != "")
                            {
                                hcPrnDataPack.SetOrgInfo(
                                    _defaultOrgNo, "", "", "", "");
                            }
                            else
                            {
                                generateHcCC.ErrorLogHandler.SetErrorMsg("!エラー: 健診機関番号がCSVファイルにも機関初期値情報にも定義されていない。");
                                generateHcCC.ErrorLogHandler.SetErrorLevel("E");
                                generateHcCC.ErrorLogHandler.OutLog();
                            }


                            hcPrnDataPack.SetJushinken(GetFieldValue(reader, values, "受診券有効期限"),
                                                       GetFieldValue(reader, values, "受診券整理番号"));
                            hcPrnDataPack.SetCheckupCardBasic(GetFieldValue(reader, values, "請求区分"),
                                                              GetFieldValue(reader, values, "窓口負担区分基本的な健診"),
                                                              GetFieldValue(reader, values, "窓口負担額基本的な健診"),
                                                              GetFieldValue(reader, values, "窓口負担率基本的な健診"));
                            hcPrnDataPack.SetCheckupCardDetail(GetFieldValue(reader, values, "請求区分"),
                                                              GetFieldValue(reader, values, "窓口負担区分詳細な健診"),
                                                              GetFieldValue(reader, values, "窓口負担額詳細な健診"),
                                                              GetFieldValue(reader, values, "窓口負担率詳細な健診"));
                            hcPrnDataPack.SetCheckupCardOther(GetFieldValue(reader, values, "請求区分"),
                                                              GetFieldValue(reader, values, "窓口負担区分追加健診"),
                                                              GetFieldValue(reader, values, "窓口負担額追加健診"),
                                                                GetFieldValue(reader, values, "窓口負担率追加健診"));

                            hcPrnDataPack.SetCheckupCardHumanDock(GetFieldValue(reader, values, "請求区分"),
                                                              GetFieldValue(reader, values, "窓口負担区分人間ドック"),
                                                              GetFieldValue(reader, values, "窓口負担額人間ドック"),
                                                                GetFieldValue(reader, values, "窓口負担率人間ドック"),
                                                                GetFieldValue(reader, values, "窓口負担上限額人間ドック")
                                                                );

                            hcPrnDataPack.SetClaimType(GetFieldValue(reader, values, "請求区分"));
                            hcPrnDataPack.SetCommissionType(GetFieldValue(reader, values, "委託料単価区分"));  //直近住んでいる市区町村又は直近受診した自治体で区別
                            hcPrnDataPack.SetUnitPriceBasic(GetFieldValue(reader, values, "基本的な健診単価"));

                            hcPrnDataPack.SetUnitPriceDetail1(GetFieldValue(reader, values, "詳細な健診単価_1"), GetFieldValue(reader, values, "詳細健診コード_1"));
                            hcPrnDataPack.SetUnitPriceDetail2(GetFieldValue(reader, values, "詳細な健診単価_2"), GetFieldValue(reader, values, "詳細健診コード_2"));
                            hcPrnDataPack.SetUnitPriceDetail3(GetFieldValue(reader, values, "詳細な健診単価_3"), GetFieldValue(reader, values, "詳細健診コード_3"));
                            hcPrnDataPack.SetUnitPriceDetail4(GetFieldValue(reader, values, "詳細な健診単価_4"), GetFieldValue(reader, values, "詳細健診コード_4"));

                            // With a count of 3, this reads 追加健診単価_1 to _3 and 追加健診コード_1 to _3;
                            // each missing column is logged and passed on as "".
                            for (int w = 1; w <= _otherKenshinUnitCount; w++)
                            {
                                hcPrnDataPack.AddUnitPriceOtherList(GetFieldValue(reader, values, "追加健診単価_" + w.ToString()), GetFieldValue(reader, values, "追加健診コード_" + w.ToString()));
                            }

                            hcPrnDataPack.SetPaymentForBasic(GetFieldValue(reader, values,"窓口負担金額基本的な健診"));
                            hcPrnDataPack.SetPaymentForDetail(GetFieldValue(reader, values, "窓口負担金額詳細な健診"));
                            hcPrnDataPack.SetPaymentForOther(GetFieldValue(reader, values, "窓口負担金額追加健診"));
                            hcPrnDataPack.SetUnitAmount(GetFieldValue(reader, values, "単価合計"));
                            hcPrnDataPack.SetPaymentAmount(GetFieldValue(reader, values, "窓口負担金額合計"));
                            // Only the exact string "0" becomes empty. A missing column returns
                            // "", which takes the else branch, is logged twice and is passed on as
                            // "".
                            if (GetFieldValue(reader, values, "他健診負担金額") == "0")
                            {
                                hcPrnDataPack.SetPaymentByOtherProgram("");
                            }
                            else
                            {
                                hcPrnDataPack.SetPaymentByOtherProgram(GetFieldValue(reader, values, "他健診負担金額"));
                            }
                            hcPrnDataPack.SetClaimAmount(GetFieldValue(reader, values, "請求金額"));
                        }
                        catch
                        {
                            // Any exception while filling the pack skips output for this record.
                            // It is logged only when a document already exists. The shared pack is
                            // cleared here too, so that this record's values do not carry into the
                            // next one.
                            if (cdaDocument != null)
                            {
                                cdaDocument.IncrementError();
                                _procLogStream.WriteLine(GetFieldValue(reader, values, "KEY1_1") + ",決済情報の作成処理でエラーが発生した.");
                            }
                            cdaHandler.GetPrnDataPack().Clean();
                            dataPackFailed = true;
                        }

                        if (cdaDocument != null) cdaDocument.GetError();
   
                        // Output happens only when the whole pack was filled without an exception.
                        if (!dataPackFailed && hcPrnDataPack != null)
                        {
                            // --- XML出力 
                            string outFile;

                            try
                            {
                                // For organisation "123", implementation kubun "1", KEY1_1 "A01"
                                // and insurer "06131", the name is "c123", today's date as
                                // yyyyMMdd, then "01_A01_06131".
                                outFile = "c" + hcPrnDataPack.GetOrgNo()
                                             + DateTime.Today.ToString("yyyyMMdd", DateTimeFormatInfo.InvariantInfo)
                                             + "0"
                                             + hcPrnDataPack.GetJisshiKubun()
                                             + "_" + GetFieldValue(reader, values, "KEY1_1")
                                             + "_" + hcPrnDataPack.GetHokenNo();
                             

                                // Because the increment sits here, a record whose pack failed
                                // leaves the number unchanged, and the next record reuses it in
                                // the progress line and in the error key.
                                processingNumber++;
                                // The file goes to the HcCC folder under the output directory and
                                // is written before the error check below, which classifies the
                                // outcome and passes the configured output level.
                                if (cdaDocument != null)
                                {
                                    //  XMLファイルの出力
                                    cdaHandler.write(Path.Combine(_userOutputDirectoryPath, "HcCC", outFile), "", _CDAErrorLevelManager.Get());
                                }

                                if (cdaDocument != null)
                                {
                                    // XMLファイルを保存したかどうか
                                    if (cdaDocument.GetError() > 0)
                                    {
                                        transformSucceededCompletely = false;
                                        // At the ERROR_AND level, a document with errors counts as
                                        // saved and is also counted as an error file; at any other
                                        // level it is logged as not saved and counted in neither
                                        // counter.
                                        if (_CDAErrorLevelManager.Get() == CDAErrorLevelManager.OutputLevel.ERROR_AND)
                                        {
                                            saved = true;
                                            _procLogStream.WriteLine(GetFieldValue(reader, values, "KEY1_1") + ",決済データの作成処理でエラーが発生したが保存した,ERROR数=" + cdaDocument.GetError());
                                        }
                                        else
                                        {
                                            saved = false;
                                            _procLogStream.WriteLine(GetFieldValue(reader, values, "KEY1_1") + ",決済データの作成処理でエラーが発生し保存されなかった,ERROR数=" + cdaDocument.GetError());
                                        }
                                    }
                                    else
                                    {
                                        // Only a document with zero errors counts as a complete
                                        // success.
                                        transformSucceededCompletely = true;
                                        saved = true;
                                        _procLogStream.WriteLine(GetFieldValue(reader, values, "KEY1_1") + ",変換成功,ERROR数=" + cdaDocument.GetError());
                                    }
                                }
                                else
                                {
                                    transformSucceededCompletely = false;
                                    saved = false;
                                }
                                // The saved counter includes both clean files and files saved with
                                // errors.
                                if (saved) _savedFilesCounter++;
                                if (saved && !transformSucceededCompletely) _errorFilesCounter++;
                            }
                            catch (Exception)
                            {
                                // An exception while naming or writing the file logs a fatal line
                                // for this KEY1_1, and the record counts toward neither counter.
                                transformSucceededCompletely = false;
                                saved = false;
                                _procLogStream.WriteLine(GetFieldValue(reader, values, "KEY1_1") + ",決済データの作成処理でエラーが致命的エラーが発生した");
                                if (saved) _savedFilesCounter++;
                                if (saved && !transformSucceededCompletely) _errorFilesCounter++;
                            }

                            try
                            {
                                // Setting the document to null stops the next record's catch block
                                // from charging an error to this already written document.
                                cdaHandler.GetPrnDataPack().Clean();
                                cdaDocument = null;
                            }
                            catch
                            {
                                _procLogStream.WriteLine(GetFieldValue(reader, values, "KEY1_1") + ",決済データ変換後の後始末処理でエラーが致命的エラーが発生した.");
                            }
                                
                        }


                    }

                }
                catch (Exception ex)
                {
                    // The error is rethrown with a prefix, and the outer catch turns it into a -1
                    // return.
                    throw new Exception("Csv2XmlHandler.ConvertCSV2XMLs()  致命的エラー " + ex.Message);
                }
                finally
                {
                    // Closes the reader, error log, process log and connection whether the loop
                    // ended normally or threw.
                    if (reader != null) reader.Close();
                    generateHcCC.ErrorLogHandler.Close();
                    _procLogStream.Close();
                    if (mdbConnection != null)
                    {
                        mdbConnection.Close();
                        mdbConnection = null;
                    }
                }
                // The success path clears the message; the connection was already closed and set
                // to null by the finally above.
                _errorMessage = "";
                if (mdbConnection != null)
                {
                    mdbConnection.Close();
                    mdbConnection = null;
                }
                // The count includes files saved in earlier calls unless ClearErrorCounter ran
                // between them.
                return _savedFilesCounter;
            }
            catch (Exception e)
            {
                // The message is kept for GetErrorMessage, and -1 is returned so a failed run is
                // not mistaken for a run that saved zero files.
                _errorMessage = e.Message;
                return -1;
            }
            finally
            {
                // The logs are closed here too, for a failure before the inner finally is reached,
                // such as a missing template.
                if (_procLogStream != null) _procLogStream.Close();
                generateHcCC.ErrorLogHandler.Close();
                if (mdbConnection != null)
                {
                    mdbConnection.Close();
                    mdbConnection = null;
                }
            }
        }
    }
}
