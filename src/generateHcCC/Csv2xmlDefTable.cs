/*
 * Reads the conversion definition CSV into a DataTable whose columns take the names of the header
 * line, then derives from its rows the number of files, the number of keys, each file's tag and
 * the 項目名 that each key takes in each file. Load has to run before any getter, since the getters
 * hand out the fields it fills, and the arrays are returned as they are, not as copies.
 */
using System;
using System.Data;
using System.Text;
using Microsoft.VisualBasic.FileIO;

namespace generateHcCC
{
    /// <summary>
    /// 変換定義テーブル: a CSV file with a header line (ファイル番号,ファイルタグ,項目名,キー番号) and
    /// one line per CSV column, in the column order of each file. Arrays are indexed from 1; index
    /// 0 is never read.
    /// </summary>
    public class Csv2xmlDefTable
    {
        private DataTable _defTable = new DataTable();
        private int _numFiles;
        private int _numKeys;
        private string[] _fileTags;
        private string[,] _fileKey;

        public void Load(string path)
        {
            _defTable = new DataTable();
            using (TextFieldParser parser = new TextFieldParser(path, Encoding.Default))
            {
                parser.SetDelimiters(",");
                // Header names are trimmed because every later lookup uses the exact column name,
                // so a header " キー番号" still matches "キー番号".
                foreach (string name in parser.ReadFields())
                {
                    _defTable.Columns.Add(name.Trim());
                }
                while (!parser.EndOfData)
                {
                    // Fields bind to the columns by position; a line with more fields than the
                    // header has columns makes Rows.Add throw, and a shorter line leaves the
                    // missing columns DBNull.
                    _defTable.Rows.Add(parser.ReadFields());
                }
            }

            // First pass sizes the arrays by the largest numbers: rows of files 1, 1 and 2 with
            // keys 1 and 2 give _numFiles 2 and _numKeys 2, so _fileTags gets length 3 and
            // _fileKey gets 3 by 3.
            _numFiles = 0;
            _numKeys = 0;
            foreach (DataRow row in _defTable.Rows)
            {
                _numFiles = Math.Max(_numFiles, GetFileNumber(row));
                _numKeys = Math.Max(_numKeys, GetKeyNumber(row));
            }
            _fileTags = new string[_numFiles + 1];
            _fileKey = new string[_numKeys + 1, _numFiles + 1];
            foreach (DataRow row in _defTable.Rows)
            {
                int file = GetFileNumber(row);
                // Every row of a file writes the same slot, so the tag on that file's last row
                // wins.
                _fileTags[file] = (string)row["ファイルタグ"];
                if (GetKeyNumber(row) > 0)
                {
                    // Two rows with the same key number in one file leave the later 項目名 in the
                    // slot.
                    _fileKey[GetKeyNumber(row), file] = (string)row["項目名"];
                }
            }
        }

        /// <summary>ファイル番号 of a definition line.</summary>
        internal static int GetFileNumber(DataRow row)
        {
            // int.Parse throws FormatException on an empty or non-numeric ファイル番号.
            return int.Parse((string)row["ファイル番号"]);
        }

        /// <summary>キー番号 of a definition line, 0 where it is empty.</summary>
        internal static int GetKeyNumber(DataRow row)
        {
            // The as cast turns a DBNull key, from a line too short to reach this column, into
            // null, which reads as key 0.
            string key = row["キー番号"] as string;
            return string.IsNullOrWhiteSpace(key) ? 0 : int.Parse(key);
        }

        public DataTable GetCSVDefTable()
        {
            return _defTable;
        }

        public int GetNumberFiles()
        {
            return _numFiles;
        }

        public int GetNumberKeys()
        {
            return _numKeys;
        }

        public string[] GetFileTags()
        {
            return _fileTags;
        }

        public string[,] GetFileKey()
        {
            return _fileKey;
        }

        public int GetOtherKenshinUnitCount()
        {
            return CountNamesStartingWith("追加健診単価_");
        }

        public int GetOtherKenshinCodeCount()
        {
            return CountNamesStartingWith("追加健診コード_");
        }

        /// <summary>
        /// Counts rows of every file, so a prefixed 項目名 defined in two files counts twice; 追加健診単価_1
        /// and 追加健診単価_2 give 2.
        /// </summary>
        private int CountNamesStartingWith(string prefix)
        {
            int count = 0;
            foreach (DataRow row in _defTable.Rows)
            {
                if (((string)row["項目名"]).StartsWith(prefix, StringComparison.Ordinal)) count++;
            }
            return count;
        }
    }
}
