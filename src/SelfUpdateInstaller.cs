using System.Security.Cryptography;

namespace EvbeFen.BilingualManager;

/// <summary>
/// Puts a staged update in place of the running executable, after checking that the staged file is
/// still the one that was verified when it was downloaded.
/// </summary>
internal static class SelfUpdateInstaller
{
    internal static string UpdateRoot => Path.Combine(AppPaths.LocalApplicationData, "GriptapeNodesBilingual", "updates");

    /// <summary>
    /// The running executable is moved aside first, because Windows lets a running image be renamed
    /// but not overwritten; if the copy fails it is moved back.
    /// </summary>
    internal static async Task ApplyAsync(StagedUpdate update, string executablePath, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(update);
        ArgumentException.ThrowIfNullOrWhiteSpace(executablePath);
        string actualHex = await UpdateService.ComputeSha256Async(update.ExecutablePath, cancellationToken);
        if (!CryptographicOperations.FixedTimeEquals(
            Convert.FromHexString(actualHex), Convert.FromHexString(update.ExecutableSha256)))
        {
            throw new UpdateException("已暂存的更新程序在校验后被改动，已拒绝安装。");
        }

        string previousPath = executablePath + ".old";
        try
        {
            File.Move(executablePath, previousPath, overwrite: true);
            try
            {
                File.Copy(update.ExecutablePath, executablePath);
            }
            catch
            {
                File.Move(previousPath, executablePath, overwrite: true);
                throw;
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            throw new UpdateException("无法替换当前程序文件：" + exception.Message, exception);
        }
    }
}
