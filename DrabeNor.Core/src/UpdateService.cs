/*
 * Checks an HTTPS update index, downloads the installer it names and starts it. CheckAsync fetches
 * and parses the index under the configured timeout. DownloadAsync takes that index and the
 * installed version, refuses anything not newer, and streams the installer into a uniquely named
 * partial file with size limits. It then checks the optional SHA-256 and the signer through the
 * injected verifier before moving the file to its final versioned name. LaunchAsync verifies that
 * file again before starting it, through the optional injected start delegate if one is given.
 */
using System.Diagnostics;
using System.Security.Cryptography;

namespace DrabeNor.Core;

/// <summary>Download progress state for the UI.</summary>
public sealed record DownloadProgress(long Received,long?Total){public double Percent=>Total is > 0?Received/(double)Total.Value*100:0;public string Description=>Total is > 0?$"{Received/1048576.0:F1} / {Total.Value/1048576.0:F1} MB":$"已下载 {Received/1048576.0:F1} MB";}

/// <summary>Validates, downloads, verifies and starts only signed versions newer than the installed one.</summary>
public sealed class UpdateService(ManagerConfig config,HttpClient client,string directory,IInstallerVerifier verifier,Func<ProcessStartInfo,Process?>?startInstaller=null)
{
    /// <summary>Validates the release source before any request is sent.</summary>
    public static Uri ValidateHttps(string text){return Uri.TryCreate(text,UriKind.Absolute,out var uri)&&uri.Scheme=="https"&&uri.UserInfo.Length==0&&uri.Fragment.Length==0?uri:throw new ManagerException("更新地址必须为 HTTPS。");}

    /// <summary>Checks the remote manifest.</summary>
    public async Task<UpdateIndex> CheckAsync(CancellationToken cancellationToken=default)
    {
        // The linked source cancels on either the caller's token or the timeout; the
        // OperationCanceledException filter uses the caller's token to report only the timeout
        // case as a timeout.
        using var timeout=CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);timeout.CancelAfter(TimeSpan.FromSeconds(config.TimeoutSeconds));
        try
        {
            var uri=ValidateHttps(config.UpdateIndexUrl);
            // No-cache asks intermediate caches to revalidate, so a stale index is not served.
            using var request=new HttpRequestMessage(HttpMethod.Get,uri){Headers={CacheControl=new System.Net.Http.Headers.CacheControlHeaderValue{NoCache=true}}};
            using var response=await client.SendAsync(request,HttpCompletionOption.ResponseHeadersRead,timeout.Token);
            if(!response.IsSuccessStatusCode)throw new ManagerException($"检查更新失败（HTTP {(int)response.StatusCode}）。");
            // The body is buffered with a 256 KiB limit, so an oversized index fails instead of
            // being read in full.
            await response.Content.LoadIntoBufferAsync(256*1024,timeout.Token);
            return UpdateIndex.Parse(await response.Content.ReadAsStringAsync(timeout.Token),uri);
        }catch(HttpRequestException)
        {throw new ManagerException("无法访问更新索引，请检查网络后重试。");}catch(OperationCanceledException) when(!cancellationToken.IsCancellationRequested)
        {throw new ManagerException("检查更新超时。");}catch(Exception exception) when(exception is System.Text.Json.JsonException or InvalidOperationException or FormatException)
        {throw new ManagerException("最新版本索引格式无效。");}
    }

    /// <summary>Downloads to a private partial file, hashes it, verifies signer and atomically moves it.</summary>
    public async Task<string> DownloadAsync(UpdateIndex index,string installedVersion,IProgress<DownloadProgress> progress,CancellationToken cancellationToken=default)
    {
        // Equal versions are refused too: index 1.2.0 against installed 1.2.0 throws.
        if(ProductVersion.Parse(index.Version)<=ProductVersion.Parse(installedVersion))throw new ManagerException("当前版本不需要更新，禁止降级安装。");
        // The GUID suffix keeps concurrent downloads apart, and CreateNew fails rather than reuse
        // an existing partial file.
        Files.PrivateDirectory(directory);var final=Path.Combine(directory,$"rsagent-manager-update-{index.Version}.exe");var partial=final+"."+Guid.NewGuid().ToString("N")+".partial";
        try
        {
            using var response=await client.GetAsync(ValidateHttps(index.DownloadUrl),HttpCompletionOption.ResponseHeadersRead,cancellationToken);
            // Any 3xx response that reaches this code is refused rather than followed.
            if((int)response.StatusCode is>=300 and<400)throw new ManagerException("安装包地址发生跳转，已停止下载。");
            if(!response.IsSuccessStatusCode)throw new ManagerException($"安装包下载失败（HTTP {(int)response.StatusCode}）。");
            // The index size takes priority over Content-Length for limits and progress; either
            // may be null, leaving the total unknown.
            long?serverLength=response.Content.Headers.ContentLength;long?total=index.SizeBytes??serverLength;
            // When both sizes are known they must match.
            if(index.SizeBytes is not null&&serverLength is not null&&index.SizeBytes!=serverLength)throw new ManagerException("服务器返回的安装包大小与索引不一致。");
            await using(var input=await response.Content.ReadAsStreamAsync(cancellationToken))await using(var output=new FileStream(partial,FileMode.CreateNew,FileAccess.Write,FileShare.None,bufferSize:81920,useAsync:true))
            {
            var buffer=new byte[81920];long received=0;int read;
            // The 1 GiB cap applies even when no size is known; with a total of 5,000,000 the
            // download stops as soon as 5,000,001 bytes arrive.
            while((read=await input.ReadAsync(buffer,cancellationToken))>0){received+=read;if(received>1024L*1024*1024||total is not null&&received>total.Value)throw new ManagerException("安装包超过预期大小。");await output.WriteAsync(buffer.AsMemory(0,read),cancellationToken);progress.Report(new(received,total));}
            // An empty download always fails, and a known total must be met exactly.
            await output.FlushAsync(cancellationToken);if(received==0||total is not null&&received!=total.Value)throw new ManagerException("安装包下载不完整。");
            }
            // The hash is checked only when the index supplies one.
            if(index.Sha256 is not null&&!Files.Hash(partial).Equals(index.Sha256,StringComparison.OrdinalIgnoreCase))throw new ManagerException("安装包 SHA-256 校验失败。");
            // The move happens only after both checks pass; afterwards the partial file no longer
            // exists, so the finally block deletes it only on failure.
            await verifier.VerifyAsync(partial,config.PublisherThumbprint);File.Move(partial,final,true);return final;
        }catch(HttpRequestException)
        {throw new ManagerException("下载中断，请检查网络后重试。");}finally{if(File.Exists(partial))File.Delete(partial);}
    }

    /// <summary>Verifies the installer again and launches it.</summary>
    public async Task LaunchAsync(string installer)
    {
        // The installer is checked again before start because it has sat on disk since the
        // download; shell execute starts it like an opened file.
        await verifier.VerifyAsync(installer,config.PublisherThumbprint);var start=new ProcessStartInfo{FileName=installer,UseShellExecute=true};
        // A null process means nothing started; disposing the Process object only releases the
        // handle, and the installer keeps running.
        using var _=(startInstaller is null?Process.Start(start):startInstaller(start))??throw new ManagerException("安装程序未能启动，面板保持打开。");
    }
}
