using System.Diagnostics;

namespace SELVOTEC.Core.Services;

/// <summary>
/// Converts between .doc and .docx. On Windows such a conversion drives Word, a host these
/// machines lack; here LibreOffice does that work, run headless with a private profile for each
/// call so that conversions running at once don't collide.
/// </summary>
public class OfficeDocConversionService : IDocConversionService
{
    private readonly string _officePath;

    /// <summary>
    /// A null or blank path means soffice on PATH.
    /// </summary>
    public OfficeDocConversionService(string? officePath)
    {
        _officePath = string.IsNullOrWhiteSpace(officePath) ? "soffice" : officePath;
    }

    public void Convert(string sourcePath, string outputPath)
    {
        var format = Path.GetExtension(outputPath).TrimStart('.').ToLowerInvariant();
        var workDirectory = Path.Combine(Path.GetTempPath(), "SELVOTEC", "convert", Guid.NewGuid().ToString("N"));
        var outDirectory = Path.Combine(workDirectory, "out");
        Directory.CreateDirectory(outDirectory);
        try
        {
            var startInfo = new ProcessStartInfo(_officePath)
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false
            };
            startInfo.ArgumentList.Add("-env:UserInstallation=" + new Uri(Path.Combine(workDirectory, "profile")).AbsoluteUri);
            startInfo.ArgumentList.Add("--headless");
            startInfo.ArgumentList.Add("--convert-to");
            startInfo.ArgumentList.Add(format);
            startInfo.ArgumentList.Add("--outdir");
            startInfo.ArgumentList.Add(outDirectory);
            startInfo.ArgumentList.Add(Path.GetFullPath(sourcePath));

            using var process = Process.Start(startInfo) ?? throw new InvalidOperationException("无法启动 LibreOffice：" + _officePath);
            var errorTask = process.StandardError.ReadToEndAsync();
            var output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            output += errorTask.Result;

            var converted = Path.Combine(outDirectory, Path.GetFileNameWithoutExtension(sourcePath) + "." + format);
            if (process.ExitCode != 0 || !File.Exists(converted))
            {
                throw new InvalidOperationException(string.Format(
                    "文档转换失败：{0} -> {1}; 退出码={2}; LibreOffice 输出={3}",
                    sourcePath,
                    outputPath,
                    process.ExitCode,
                    output.Trim()));
            }

            File.Move(converted, outputPath, true);
        }
        finally
        {
            try
            {
                Directory.Delete(workDirectory, true);
            }
            catch
            {
            }
        }
    }
}
