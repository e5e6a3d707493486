namespace SELVOTEC.Core.Utilities;

public static class PathUtility
{
    public static string GetRelativePath(string rootDirectory, string path)
    {
        return Path.GetRelativePath(rootDirectory, path);
    }

    /// <summary>
    /// Checks a source and target folder pair: both given, the first existing, not the same
    /// folder and neither inside the other. Returns one message per problem, none when the pair
    /// is fine.
    /// </summary>
    public static IList<string> ValidateDirectoryPair(string firstLabel, string firstDirectory, string secondLabel, string secondDirectory)
    {
        var messages = new List<string>();
        if (string.IsNullOrWhiteSpace(firstDirectory))
        {
            messages.Add(firstLabel + "不能为空。");
        }
        else if (!Directory.Exists(firstDirectory))
        {
            messages.Add(firstLabel + "不存在：" + firstDirectory);
        }

        if (string.IsNullOrWhiteSpace(secondDirectory))
        {
            messages.Add(secondLabel + "不能为空。");
        }

        if (messages.Count > 0)
        {
            return messages;
        }

        // One trailing separator keeps "C:\a" from counting as inside "C:\ab", and a root such as
        // "/" from becoming "//".
        var first = Path.GetFullPath(firstDirectory).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        var second = Path.GetFullPath(secondDirectory).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        if (string.Equals(first, second, StringComparison.OrdinalIgnoreCase))
        {
            messages.Add(firstLabel + "与" + secondLabel + "不能是同一个文件夹。");
        }
        else if (second.StartsWith(first, StringComparison.OrdinalIgnoreCase))
        {
            messages.Add(secondLabel + "不能位于" + firstLabel + "之内。");
        }
        else if (first.StartsWith(second, StringComparison.OrdinalIgnoreCase))
        {
            messages.Add(firstLabel + "不能位于" + secondLabel + "之内。");
        }

        return messages;
    }
}
