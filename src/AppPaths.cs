/*
 * Returns the override directory when the environment variable holds a fully qualified path,
 * normalized with GetFullPath. Blank or relative values fall back to the user's
 * LocalApplicationData folder.
 */
namespace EvbeFen.BilingualManager;

/// <summary>集中提供本地应用数据基准目录；环境变量中设置的绝对路径可覆盖默认值。</summary>
internal static class AppPaths
{
    internal static string LocalApplicationData
    {
        get
        {
            string configured = Environment.GetEnvironmentVariable("EVBEFEN_LOCALAPPDATA_OVERRIDE") ?? "";
            return !string.IsNullOrWhiteSpace(configured) && Path.IsPathFullyQualified(configured)
                ? Path.GetFullPath(configured)
                : Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        }
    }
}
