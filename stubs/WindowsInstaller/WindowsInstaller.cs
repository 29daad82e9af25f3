// Stand-in for the Windows Installer COM automation types (msi.dll): reads an MSI's tables through msitools' `msiinfo export`.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace WindowsInstaller
{
    public enum MsiOpenDatabaseMode
    {
        msiOpenDatabaseModeReadOnly = 0
    }

    public class Installer
    {
        /// <summary>
        /// OpenMode is ignored, so every database opens read-only. Here the database is read by
        /// running msiinfo, not through msi.dll, and an unreadable file fails with COMException.
        /// </summary>
        public Database OpenDatabase(string DatabasePath, object OpenMode)
        {
            var database = new Database(DatabasePath);
            database.Export("_Tables");
            return database;
        }

        public Record CreateRecord(int Count)
        {
            return new Record(Count);
        }
    }

    public class Database
    {
        private readonly string _path;

        internal Database(string path)
        {
            _path = path;
        }

        public View OpenView(string Sql)
        {
            return new View(this, Sql);
        }

        internal List<string[]> Export(string table)
        {
            var info = new ProcessStartInfo("msiinfo", string.Format("export \"{0}\" {1}", _path, table))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            using (Process msiinfo = Process.Start(info))
            {
                string output = msiinfo.StandardOutput.ReadToEnd();
                msiinfo.StandardError.ReadToEnd();
                msiinfo.WaitForExit();
                if (msiinfo.ExitCode != 0)
                    throw new COMException(string.Format("Cannot read table {0} of {1}", table, _path));
                return output.Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries).Select(l => l.Split('\t')).ToList();
            }
        }
    }

    public class View
    {
        /// <summary>
        /// Only a query of the form SELECT `column` FROM `table` WHERE `column` = ? is accepted,
        /// while Windows Installer SQL allows far more.
        /// </summary>
        private static readonly Regex Query = new Regex(@"^SELECT `(\w+)` FROM `(\w+)` WHERE `(\w+)` = \?$", RegexOptions.IgnoreCase);
        private readonly Database _database;
        private readonly Match _query;
        private Queue<string> _results;

        internal View(Database database, string sql)
        {
            _database = database;
            _query = Query.Match(sql);
            if (!_query.Success)
                throw new COMException("OpenView,Sql: " + sql);
        }

        public void Execute(Record Params = null)
        {
            List<string[]> table = _database.Export(_query.Groups[2].Value);
            int select = Array.IndexOf(table[0], _query.Groups[1].Value);
            int where = Array.IndexOf(table[0], _query.Groups[3].Value);
            if (select < 0 || where < 0)
                throw new COMException("Execute,Params");
            _results = new Queue<string>(table.Skip(3).Where(r => r[where] == Params.get_StringData(1)).Select(r => r[select]));
        }

        public Record Fetch()
        {
            if (_results == null || _results.Count == 0)
                return null;
            Record record = new Record(1);
            record.set_StringData(1, _results.Dequeue());
            return record;
        }

        public void Close()
        {
            _results = null;
        }
    }

    public class Record
    {
        private readonly string[] _fields;

        internal Record(int count)
        {
            _fields = new string[count + 1];
        }

        public string get_StringData(int Field)
        {
            return _fields[Field] ?? string.Empty;
        }

        public void set_StringData(int Field, string Value)
        {
            _fields[Field] = Value;
        }
    }
}
