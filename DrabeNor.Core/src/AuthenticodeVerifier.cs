/*
 * Confirms that a file has a valid Authenticode signature from one expected signer. It runs
 * Windows PowerShell from the System folder with a fixed, encoded script and passes the file path
 * as JSON on standard input. The script returns the signature status and signer thumbprint as
 * compact JSON. Any bad thumbprint format, launch failure, 45-second timeout, nonzero exit,
 * non-Valid status or thumbprint mismatch ends in a ManagerException.
 */
using System.Diagnostics;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace DrabeNor.Core;

/// <summary>Windows Authenticode verification.</summary>
public sealed class AuthenticodeVerifier:IInstallerVerifier
{
    /// <summary>Verifies the signer thumbprint in a System32-qualified PowerShell process.</summary>
    public async Task VerifyAsync(string file,string publisherThumbprint)
    {
        // A SHA-1 thumbprint in hex is exactly 40 characters, so anything else is rejected before
        // a process is started.
        if(!Regex.IsMatch(publisherThumbprint,"^[a-fA-F0-9]{40}$"))throw new ManagerException("尚未配置正式发布者证书指纹，不能启动在线安装程序。请由发布管理员设置 publisher_thumbprint。");
        // The path is read from standard input rather than built into the script, so the script
        // text never changes; -LiteralPath stops wildcard characters in the path from being
        // expanded.
        var script="$ErrorActionPreference='Stop';$p=[Console]::In.ReadToEnd()|ConvertFrom-Json;$s=Get-AuthenticodeSignature -LiteralPath $p.file;@{status=[string]$s.Status;thumbprint=[string]$s.SignerCertificate.Thumbprint}|ConvertTo-Json -Compress";
        var start=new ProcessStartInfo{FileName=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System),"WindowsPowerShell/v1.0/powershell.exe"),UseShellExecute=false,CreateNoWindow=true,RedirectStandardInput=true,RedirectStandardOutput=true,RedirectStandardError=true};
        // -EncodedCommand takes Base64 of UTF-16LE text, which is what Encoding.Unicode produces.
        foreach(var argument in new[]{"-NoProfile","-NonInteractive","-EncodedCommand",Convert.ToBase64String(System.Text.Encoding.Unicode.GetBytes(script))})start.ArgumentList.Add(argument);
        using var process=Process.Start(start)??throw new ManagerException("无法启动签名校验。");
        // Both output streams are read before waiting, so a full pipe buffer cannot block the
        // child process.
        var outputTask=process.StandardOutput.ReadToEndAsync();var errorTask=process.StandardError.ReadToEndAsync();
        // Closing input ends ReadToEnd inside the script; without it the script would wait until
        // the timeout.
        await process.StandardInput.WriteAsync(Json.Serialize(new{file}));process.StandardInput.Close();
        using var timeout=new CancellationTokenSource(TimeSpan.FromSeconds(45));
        // Kill(true) also ends any child processes of PowerShell.
        try{await process.WaitForExitAsync(timeout.Token);}catch(OperationCanceledException){process.Kill(true);throw new ManagerException("安装包签名校验超时。");}
        string output=await outputTask;await errorTask;
        // With ErrorActionPreference set to Stop, a script error ends PowerShell with a nonzero
        // code.
        if(process.ExitCode!=0)throw new ManagerException("安装程序签名校验失败。");
        var result=Json.Object(output);
        // A missing status or thumbprint reads as null and fails this check.
        if(result["status"]?.ToString()!="Valid"||!publisherThumbprint.Equals(result["thumbprint"]?.ToString(),StringComparison.OrdinalIgnoreCase))throw new ManagerException("安装程序签名无效或发布者不匹配。");
    }
}
