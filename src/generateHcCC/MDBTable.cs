using System;
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.VisualBasic.FileIO;

namespace generateHcCC
{
    /// <summary>
    /// 作業用データベース: one table per CSV file, named by its ファイルタグ, with a TEXT column per
    /// 項目名 and a KEYk_i column per key k of file i. The database lies in a work directory of the
    /// output directory, named for the run, and Clear deletes it.
    /// </summary>
    public class MDBTable
    {
        private Csv2xmlDefTable _defTable;
        private string _inputDir;
        private string[] _fileNames;
        private int[] _skipLines;
        private string _mdbFilename;
        private string _workDir;
        private string _mdbPath;

        public MDBTable(string outputDir, Csv2xmlDefTable defTable, string inputDir, string[] fileNames, int[] skipLines)
        {
            _defTable = defTable;
            _inputDir = inputDir;
            _fileNames = fileNames;
            _skipLines = skipLines;
            _mdbFilename = "HcCC" + DateTime.Now.ToString("yyyyMMddHHmmss", DateTimeFormatInfo.InvariantInfo);
            _workDir = Path.Combine(outputDir, "Work_" + _mdbFilename);
            _mdbPath = Path.Combine(_workDir, _mdbFilename + ".mdb");
        }

        public string GetMDBFilename()
        {
            return _mdbFilename;
        }

        public OleDbConnection OpenMDBTable()
        {
            OleDbConnection connection = new OleDbConnection("Provider=Microsoft.Jet.OLEDB.4.0;Data Source=" + _mdbPath);
            connection.Open();
            return connection;
        }

        public void LoadAllCSVFile()
        {
            Directory.CreateDirectory(_workDir);
            OleDbConnection connection = OpenMDBTable();
            try
            {
                for (int file = 1; file <= _defTable.GetNumberFiles(); file++)
                {
                    LoadCSVFile(connection, file);
                }
            }
            finally
            {
                connection.Close();
            }
        }

        /// <summary>
        /// Creates the table of the file-th -f file and inserts its lines, after the lines that
        /// -f name=N skips. Every value goes in as a parameter.
        /// </summary>
        private void LoadCSVFile(OleDbConnection connection, int file)
        {
            string tag = _defTable.GetFileTags()[file];
            List<string> columns = new List<string>();
            // The CSV field that each table column takes: the fields in order, then the key ones.
            List<int> fieldOfColumn = new List<int>();
            StringBuilder create = new StringBuilder("CREATE TABLE [" + tag + "] (");
            foreach (DataRow row in _defTable.GetCSVDefTable().Rows)
            {
                if (Csv2xmlDefTable.GetFileNumber(row) != file) continue;
                fieldOfColumn.Add(columns.Count);
                columns.Add((string)row["項目名"]);
                create.Append("[" + row["項目名"] + "] TEXT, ");
            }
            string[,] fileKey = _defTable.GetFileKey();
            for (int key = 1; key <= _defTable.GetNumberKeys(); key++)
            {
                if (fileKey[key, file] == null) continue;
                fieldOfColumn.Add(columns.IndexOf(fileKey[key, file]));
                create.Append("[KEY" + key + "_" + file + "] TEXT, ");
            }
            create.Length -= 2;
            new OleDbCommand(create.Append(")").ToString(), connection).ExecuteNonQuery();

            string insert = "INSERT INTO [" + tag + "] VALUES (" + string.Join(", ", Enumerable.Repeat("?", fieldOfColumn.Count)) + ")";
            string path = Path.Combine(_inputDir, _fileNames[file - 1]);
            using (TextFieldParser parser = new TextFieldParser(path, Encoding.Default))
            {
                parser.SetDelimiters(",");
                for (int i = 0; i < _skipLines[file - 1] && !parser.EndOfData; i++)
                {
                    parser.ReadLine();
                }
                while (!parser.EndOfData)
                {
                    long lineNumber = parser.LineNumber;
                    string[] fields = parser.ReadFields();
                    if (fields.Length < columns.Count)
                    {
                        throw new Exception(_fileNames[file - 1] + " の " + lineNumber + " 行目の項目数 " + fields.Length + " が変換定義の項目数 " + columns.Count + " より少ない");
                    }
                    OleDbCommand command = new OleDbCommand(insert, connection);
                    foreach (int field in fieldOfColumn)
                    {
                        command.Parameters.AddWithValue("?", fields[field]);
                    }
                    command.ExecuteNonQuery();
                }
            }
        }

        /// <summary>作業用ディレクトリを消去する。無ければ何もしない。</summary>
        public void Clear()
        {
            if (Directory.Exists(_workDir)) Directory.Delete(_workDir, true);
        }
    }
}
