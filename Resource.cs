/// <summary>
/// Texts that the custom-title plugin ships.
/// </summary>
internal static class Resource
{
    /// <summary>
    /// The example rules file: it explains the rule format and holds only commented-out rules.
    /// </summary>
    public const string ManicTime_TitleAndExecutableRulesExample =
        "# Custom title rules: each rule takes a document from the title of an application's window.\n" +
        "# One rule a line, its fields separated by tabs. Lines that start with # are comments.\n" +
        "#\n" +
        "#   1. process name, without .exe, e.g. notepad\n" +
        "#   2. title pattern: a regular expression; the first non-empty group is the document group name\n" +
        "#   3. name pattern (optional): a regular expression; its first non-empty group is the document name,\n" +
        "#      else the document name is the document group name\n" +
        "#   4. not read, leave it empty\n" +
        "#   5. title replacement (optional): the title pattern's matches are replaced by it ($1, $2 ... name groups)\n" +
        "#      and the result is the document group name; a title that does not match is passed over\n" +
        "#   6. name replacement (optional): the same for the name pattern and the document name\n" +
        "#\n" +
        "# Examples (remove the # to use one):\n" +
        "#notepad\t^(.*?) - Notepad$\n" +
        "#notepad\t^(.*?) - Notepad$\t^(.*?)\\.\\w+ - Notepad$\n" +
        "#chrome\t^(.*?) - (.*?) - Google Chrome$\t\t\tProject $2\n";
}
