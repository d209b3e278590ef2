/*
 * Writes broken asset IDs as one comma-separated line to a file named after the environment in a
 * fixed folder. It creates the folder if it is absent and overwrites any earlier file.
 */
using System.Linq;

namespace SOLVOTOR.CalvaVex.Environment.Management.Helpers
{
    internal static class CSVHelper
    {
        internal static void CreateCSVFileOfBrokenAssetsId(List<Guid> listOfBrokenInfoAssetsId, string environmentName)
        {
            // For example, two GUIDs give "guid1,guid2", with no header and no trailing newline.
            string stringOfBrokenInfoAssetsId = string.Join(",", listOfBrokenInfoAssetsId.Select(x => x.ToString()).ToArray());

            string csvFilePath = @$"C:\SolvotorOperations\{environmentName}" + @".csv";
            string csvDirectory = @"C:\SolvotorOperations";
            if (!Directory.Exists(csvDirectory))
            {
                Directory.CreateDirectory(csvDirectory);
            }

            File.WriteAllText(path: csvFilePath, contents: stringOfBrokenInfoAssetsId);
        }
    }
}
