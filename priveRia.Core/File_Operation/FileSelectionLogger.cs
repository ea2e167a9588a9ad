/*
 * Appends a timestamped line with a selected file's name and full path to a UTF-8 log, creating
 * the directory when needed, and rewrites the whole file.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;

namespace priveRia.File_Operation
{
    public class FileSelectionLogger
    {
        private const int MaxLines = 100;

        public static void LogSelectedFile(string logFilePath, string selectedFilePath)
        {
            try
            {
                string logDir = Path.GetDirectoryName(logFilePath);
                if (!string.IsNullOrEmpty(logDir) && !Directory.Exists(logDir))
                {
                    Directory.CreateDirectory(logDir);
                }

                var allLines = File.Exists(logFilePath)
                    ? File.ReadAllLines(logFilePath, Encoding.UTF8).ToList()
                    : new System.Collections.Generic.List<string>();

                string line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} | {Path.GetFileName(selectedFilePath)} | {selectedFilePath}";
                allLines.Add(line);

                if (allLines.Count > MaxLines)
                {
                    // Only the newest 100 lines are kept, so with 101 lines Skip(1) drops the
                    // oldest one.
                    allLines = allLines.Skip(allLines.Count - MaxLines).ToList();
                }

                File.WriteAllLines(logFilePath, allLines, Encoding.UTF8);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
            }
        }
    }
}
