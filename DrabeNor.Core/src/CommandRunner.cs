/*
 * Runs an external command-line tool with a fixed argument list, without a shell, and returns its
 * standard output. Find searches each PATH directory for the name with .exe, .cmd, .bat or no
 * extension. RunAsync starts .exe paths directly. For a .cmd launcher, it finds node on PATH and
 * runs the script that ResolveNpmEntry reads from the package.json beside the launcher. A
 * 90-second limit, linked to the caller's token, kills the whole process tree when it expires.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
namespace DrabeNor.Core;
/// <summary>
/// Holds no fields; each RunAsync call builds its own ProcessStartInfo and Process.
/// </summary>
public sealed class CommandRunner:ICommandRunner{
 /// <summary>查找 PATH 中的可执行文件；`cmd` 启动器不可直接 UseShellExecute，需调用方转换。</summary>
 public static string? Find(string name){var ext=new[]{".exe",".cmd",".bat",""};foreach(var d in(Environment.GetEnvironmentVariable("PATH")??"").Split(Path.PathSeparator)){foreach(var e in ext){try{var p=Path.Combine(d.Trim('"'),name+e);if(File.Exists(p))return Path.GetFullPath(p);}catch(ArgumentException){}}}return null;}
 /// <summary>执行固定参数命令；Windows npm `.cmd` 启动器改由 Node 运行其脚本，仍禁用 shell 字符串拼接。</summary>
 public async Task<string> RunAsync(string executable,IReadOnlyList<string> arguments,CancellationToken cancellationToken=default){cancellationToken.ThrowIfCancellationRequested();var startInfo=new ProcessStartInfo{UseShellExecute=false,CreateNoWindow=true,RedirectStandardOutput=true,RedirectStandardError=true,RedirectStandardInput=true,StandardOutputEncoding=Encoding.UTF8,StandardErrorEncoding=Encoding.UTF8,StandardInputEncoding=new UTF8Encoding(false)};if(executable.EndsWith(".cmd",StringComparison.OrdinalIgnoreCase)){var entry=ResolveNpmEntry(executable);var node=Find("node");if(node==null||!node.EndsWith(".exe",StringComparison.OrdinalIgnoreCase))throw new ManagerException("未找到 Node.js 原生可执行程序。");startInfo.FileName=node;startInfo.ArgumentList.Add(entry);foreach(var argument in arguments)startInfo.ArgumentList.Add(argument);}else{if(!executable.EndsWith(".exe",StringComparison.OrdinalIgnoreCase))throw new ManagerException("仅支持原生 EXE 或标准 npm OpenClaw 启动入口。");startInfo.FileName=executable;foreach(var argument in arguments)startInfo.ArgumentList.Add(argument);}using var process=new Process{StartInfo=startInfo};
 // The linked source fires on either caller cancellation or the 90-second limit; the catch below
 // rechecks the caller's own token, so only a caller cancel surfaces as OperationCanceledException
 // and a timeout becomes a ManagerException.
 using var timeout=CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);timeout.CancelAfter(TimeSpan.FromSeconds(90));try{if(!process.Start())throw new ManagerException("无法启动 OpenClaw 命令。");
 // Both streams are read concurrently before waiting for exit, so a full pipe buffer cannot stall
 // the child, and stdin is closed so a tool reading input sees end of file. The failure message
 // names only the first two arguments, e.g. ["config","get","x"] gives "config get".
 using var cancellationRegistration=timeout.Token.Register(()=>{try{if(!process.HasExited)process.Kill(entireProcessTree:true);}catch(InvalidOperationException){}catch(System.ComponentModel.Win32Exception){}});var output=process.StandardOutput.ReadToEndAsync(timeout.Token);var error=process.StandardError.ReadToEndAsync(timeout.Token);process.StandardInput.Close();await process.WaitForExitAsync(timeout.Token).ConfigureAwait(false);var stdout=await output.ConfigureAwait(false);await error.ConfigureAwait(false);timeout.Token.ThrowIfCancellationRequested();if(process.ExitCode!=0)throw new ManagerException($"OpenClaw {string.Join(' ',arguments.Take(2))} 执行失败（退出码 {process.ExitCode}）。");return stdout;}catch(OperationCanceledException){try{if(!process.HasExited)process.Kill(entireProcessTree:true);await process.WaitForExitAsync().ConfigureAwait(false);}catch(InvalidOperationException){}cancellationToken.ThrowIfCancellationRequested();throw new ManagerException("OpenClaw 命令超时，请检查操作记录。");}catch(System.ComponentModel.Win32Exception){throw new ManagerException("无法启动 OpenClaw，请检查 PATH 和执行权限。");}}
 /// <summary>
 /// The bin field may be a string or an object whose openclaw key names the script. The resolved
 /// path must stay inside the package folder and end in .mjs, .js or .cjs, so a bin such as ../x.js
 /// is rejected.
 /// </summary>
 public static string ResolveNpmEntry(string shim){var root=Path.GetDirectoryName(Path.GetFullPath(shim))!;var package=Path.Combine(root,"node_modules","openclaw");var packageFile=Path.Combine(package,"package.json");if(!File.Exists(packageFile))throw new ManagerException("无法解析此 OpenClaw 启动脚本。请使用标准 npm 安装入口或原生 openclaw.exe。");var doc=Json.Object(Files.Read(packageFile));var binValue=doc["bin"] as JsonValue;var bin=binValue!=null?binValue.ToString():doc["bin"]?["openclaw"]?.ToString();if(string.IsNullOrEmpty(bin))throw new ManagerException("OpenClaw 包缺少 bin 入口。");var entry=Path.GetFullPath(Path.Combine(package,bin));if(!entry.StartsWith(package+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase)||!File.Exists(entry)||(!entry.EndsWith(".mjs",StringComparison.OrdinalIgnoreCase)&&!entry.EndsWith(".js",StringComparison.OrdinalIgnoreCase)&&!entry.EndsWith(".cjs",StringComparison.OrdinalIgnoreCase)))throw new ManagerException("OpenClaw npm 入口路径无效。");return entry;}}
