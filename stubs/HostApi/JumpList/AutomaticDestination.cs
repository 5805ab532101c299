// Stand-in for the JumpList reader library (JumpList.Automatic). Its real file format is not read here:
// a stand-in jump-list file is plain text, one recently used file's full path a line, most recent first.
namespace JumpList.Automatic
{
    public class AutomaticDestination
    {
        public AutomaticDestination(string sourceFile)
        {
            SourceFile = sourceFile;
            RecentFilePaths = File.ReadAllLines(sourceFile).Where(line => line.Trim().Length > 0).Select(line => line.Trim()).ToArray();
        }

        public string SourceFile { get; }

        /// <summary>Most recent first.</summary>
        public string[] RecentFilePaths { get; }
    }
}
