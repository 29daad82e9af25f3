/*
 * Keeps an in-memory copy of a collection evaluation log's lines. The log is read in the
 * constructor and reloaded by UpdateLog under a writer lock, while Log returns a copy under a
 * reader lock. VerifyCollEvalLogNoError scans that copy for one SQL refresh error and uses
 * ParseLogDT to read each hit's timestamp. Each lock waits up to three seconds, and
 * ReaderWriterLock throws ApplicationException when the wait runs out.
 */
using System;
using System.Linq;
using System.Threading;
using System.IO;
using System.Globalization;

namespace SCCMConfig.DAL {
    /// <summary>
    /// parse SCCM Log(s) such as colleval.log
    /// </summary>
    class SCCMLogParser {
        private ReaderWriterLock _rwl = new ReaderWriterLock();
        string _PathToCollEvalLog = "";
        string[] _Log;
        public string[] Log {
            get {
                _rwl.AcquireReaderLock(3000);
                // A clone, so callers keep a stable array even if UpdateLog replaces _Log later.
                var result = (string[])_Log.Clone();
                _rwl.ReleaseReaderLock();
                return result;
            }
        }

        public SCCMLogParser(string path) {
            _PathToCollEvalLog = path;
            this.UpdateLog();
        }

        /// <summary>
        /// parses sccm colleval log
        /// </summary>
        public void UpdateLog() {
            _rwl.AcquireWriterLock(3000);
            try {
                _Log = File.ReadAllLines(_PathToCollEvalLog);
            } finally {
                _rwl.ReleaseWriterLock();
            }
        }

        /// <summary>
        /// parse Log Line to get the datetime
        /// </summary>
        /// <param name="line"></param>
        /// <returns></returns>
        public DateTime ParseLogDT(string line) {
            var dtFormat = "ddd MMM dd HH:mm:ss.FFF yyyy";
            var dtFormatHour = dtFormat.Replace("Daylight", "Standard");
            // Expects "text<component><date-time zone><thread=...>". The third '<' field up to '>'
            // holds the timestamp, and only its first five words (weekday, month, day, time, year)
            // are kept, dropping the time zone name.
            var strDateTime = line.Split(new string[] { "<thread=" }, StringSplitOptions.None)[0];
            var dateField = strDateTime.Split('<')[2];
            DateTime dateTime;
            var dateText = (dateField.Split('>')[0]);
            dateText = string.Join(" ", dateText.Split(' ').Take(5).ToArray());
            if (DateTime.TryParseExact(dateText, dtFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out dateTime) ||
                DateTime.TryParseExact(dateText, dtFormatHour, CultureInfo.InvariantCulture, DateTimeStyles.None, out dateTime))
                return dateTime;
            // Reached when neither format matches. A line with fewer than two '<' before the
            // thread tag fails earlier, with IndexOutOfRangeException.
            throw new Exception("Cannot parse date time in colleval.log: " + line);
        }

        /// <summary>
        /// Returns true only if no matching error line lies in the last 200 lines or within five
        /// minutes before latest. Each matching line must parse, or ParseLogDT throws.
        /// </summary>
        public bool VerifyCollEvalLogNoError(DateTime latest) {
            var sqlError = "CCollectionSource_SQL::RefreshResults - could not execute SQL cmd";
            var count = 0;
            foreach (var line in this.Log) {
                count++;
                if (line.Contains(sqlError)) {
                    var logDT = this.ParseLogDT(line);
                    // 5MIN * 40 lines = 200 lines, so if the error occurs in the last 200 lines or less than 5min before latest then return false 
                    var lineWindow = 200;
                    if (count + lineWindow >= this.Log.Count() || (logDT.AddMinutes(5) >= latest)) return false;
                }
            }
            return true;
        }
    }
}
