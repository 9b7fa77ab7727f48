using System;
using System.IO;

namespace calmeVik.Helpers
{
    public class Logger
    {
        public string filePath;

        /// <summary>
        /// Appends the text as one line to filePath.
        /// </summary>
        public void log(string text)
        {
            File.AppendAllText(filePath, text + Environment.NewLine);
        }
    }
}
